/*
 * Carries the common shape of an API reply: success and error flags, a message, an untyped data
 * payload and the HTTP status code. Callers set the status code themselves after deserializing the
 * JSON body. Derived reply types add their own payload fields on top. A new instance starts with
 * Success false, so an empty one stands for a failed call.
 */
using System;
using System.Net;

namespace DorreBex
{
    public class Response
    {
        private bool success;
        private bool error;
        private Object message;
        private object data;
        private HttpStatusCode statusCode;

        public bool Success
        {
            get { return success; }
            set { success = value; }
        }

        public bool Error
        {
            get { return error; }
            set { error = value; }
        }

        public Object Message
        {
            get { return message; }
            set { message = value; }
        }

        public object Data
        {
            get { return data; }
            set { data = value; }
        }

        public HttpStatusCode StatusCode
        {
            get { return statusCode; }
            set { statusCode = value; }
        }

        public Response()
        {
            Success = false;
        }

        /// <summary>
        /// Copies all five properties. Message and Data copy references, so both responses share
        /// the same payload objects.
        /// </summary>
        public Response(Response response)
        {
            Success = response.Success;
            Error = response.Error;
            Message = response.Message;
            Data = response.Data;
            StatusCode = response.StatusCode;
        }

        public override string ToString()
        {
            // Data is printed as text only when it is a string. Any other non-null payload prints
            // as "YES", and a null payload drops the Data part entirely.
            if (Data == null)
            {
                return "{ Success:" + success + ", Message:" + message + "}";
            }

            if (Data is String)
            {
                return "{ Success:" + success + ", Message:" + message + " Data:" + Data.ToString() + "}";
            }
            else
            {
                return "{ Success:" + success + ", Message:" + message + " Data: YES}";
            }
        }
    }
}
