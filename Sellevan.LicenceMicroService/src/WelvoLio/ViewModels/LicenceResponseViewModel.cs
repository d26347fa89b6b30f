#region


#endregion

namespace WelvoLio.ViewModels
{
    /// <summary>
    /// LicenceResponseViewModel.
    /// </summary>
    public class LicenceResponseViewModel
    {

        /// <summary>
        /// gets or sets status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// gets or sets statusCode.
        /// </summary>
        public string StatusCode { get; set; }

        /// <summary>
        /// gets or sets licenceStatus.
        /// </summary>
        public string LicenceStatus { get; set; }

        /// <summary>
        /// gets or sets message.
        /// </summary>
        public string Message { get; set; }


        /// <summary>
        /// gets or sets licenceExpire.
        /// </summary>
        public string LicenceExpire { get; set; }


        /// <summary>
        /// gets or sets licenceStart.
        /// </summary>
        public string LicenceStart { get; set; }

        /// <summary>
        /// Gets a value indicating whether the licence response is a success.
        /// </summary>
        public bool IsSuccess
        {
            // Success means status code s100, s101 or s205 with a licence status other than
            // "expired". A null LicenceStatus counts as not expired. Codes compare
            // case-sensitively.
            get
            {
                if ((StatusCode == "s205" && LicenceStatus != "expired")
                    || (StatusCode == "s101" && LicenceStatus != "expired")
                    || (StatusCode == "s100" && LicenceStatus != "expired") ) 
                {
                    return true;
                }

                return false;
            }
        }
        

        /// <summary>
        /// gets or sets licencekey.
        /// </summary>
        public string LicenceKey { get; set; }
    }
}
