namespace Sellevan.Chome.AlarmClock.Integrations
{
    public sealed class LightingScene
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public string RoomName { get; set; }

        /// <summary>Name plus room, because two rooms can each have a scene called "Off".</summary>
        public string DisplayName
        {
            // For example, "Off" in "Kitchen" shows as "Off in Kitchen"; a null or empty room
            // gives the name alone.
            get { return string.IsNullOrEmpty(RoomName) ? Name : Name + " in " + RoomName; }
        }
    }
}
