/*
 * Extends the base reply with the untyped status payload that ApiMailStatus returns.
 */
namespace DorreBex
{
    public class ResponseStatus : Response
    {
        private object status;

        public ResponseStatus() { }

        public object Status
        {
            get { return status; }
            set { status = value; }
        }
    }
}
