/*
 * Exception type marked Serializable, offering a parameterless constructor and one that takes a
 * message.
 */
using System;

namespace Sellevan.Core.Data
{
    [Serializable]
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException()
        { }

        public EntityNotFoundException(string message) 
            : base(message)
        { }
    }
}
