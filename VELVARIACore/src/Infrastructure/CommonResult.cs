/*
 * Holds a status code and message for an operation. Zero means success, SetError uses -1, and
 * SetMessage stores whatever code it is given.
 */
namespace VELVARIA.Core.Infrastructure
{
    public class CommonResult
    {
        public int Code { get; private set; }

        public string Message { get; private set; }
        /// <summary>
        /// Any nonzero code counts as failure, not only the -1 set by SetError.
        /// </summary>
        public bool Success => Code == 0;

        public void SetMessage(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public void SetError(string message)
        {
            Code = -1;
            Message = message;
        }

        public void SetSuccess(string message)
        {
            Code = 0;
            Message = message;
        }
    }
}
