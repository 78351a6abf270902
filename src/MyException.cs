/*
 * Application exception that can carry an integer error number along with the message and an
 * optional inner exception.
 */
using System;

namespace DALRITRO.Server.WindowsService
{
    public class MyException : ApplicationException
    {
        private int _number;

        /// <summary>
        /// Read-only; only the constructors that take a number set it, so with the others it stays
        /// 0.
        /// </summary>
        public int Number
        {
            get
            {
                return _number;
            }
        }

        public MyException(string message, int number)
            : base(message)
        {
            _number = number;
        }

        public MyException(string message)
            : base(message)
        {
        }

        public MyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public MyException(string message, int number, Exception innerException)
            : base(message, innerException)
        {
            _number = number;
        }
    }
}
