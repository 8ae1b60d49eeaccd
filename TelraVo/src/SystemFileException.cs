/*
 * An ApplicationException carrying a numeric ErrorCode; ConnectedDeviceManager throws it with code
 * 101 or 102 when its folder is missing or cannot be created.
 */
using System;
using System.Runtime.Serialization;

namespace TelraVo
{
    [Serializable]
    public class SystemFileException : ApplicationException
    {
        /// <summary>
        /// Reads back the ErrorCode that GetObjectData stored, so the code survives serialization.
        /// </summary>
        protected SystemFileException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ErrorCode = info.GetInt32("ErrorCode");
        }

        public SystemFileException(int errorCode, string message, Exception innerException) : base(message,
            innerException)
        {
            ErrorCode = errorCode;
        }

        public SystemFileException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Passes a null message and no inner exception.
        /// </summary>
        public SystemFileException(int errorCode) : base(null, null)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", ErrorCode);
        }
    }
}
