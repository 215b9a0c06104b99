/*
 * An ApplicationException subclass with the four usual constructors; the protected one takes
 * SerializationInfo so that [Serializable] instances can be rebuilt when they are deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace HarePoint.BusinessCards.Layouts
{
    [Serializable]
    public class SaveSettingsException : ApplicationException
    {
        public SaveSettingsException()
        { }

        public SaveSettingsException(string message)
            : base(message)
        { }

        public SaveSettingsException(string message, Exception inner)
            : base(message, inner)
        { }

        protected SaveSettingsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
