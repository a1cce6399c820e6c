/*
 * Extends the base reply with the fields of the delivery-options endpoints: a raw delivery payload
 * plus two versioned texts, which VellevioUser keeps as MOTD and LatestAddinInfo.
 */
using System;

namespace DorreBex
{
    public class ResponseDelivery : Response
    {
        private object delivery;
        private VersionedText motd;
        private VersionedText addin;

        public ResponseDelivery() { }

        /// <summary>
        /// Typed as object, so Newtonsoft leaves a JSON array here as a JArray, which
        /// ApiCustomerDeliveryOptions casts back.
        /// </summary>
        public object Delivery
        {
            get { return delivery; }
            set { delivery = value; }
        }

        public VersionedText MOTD
        {
            get { return motd; }
            set { motd = value; }
        }

        public VersionedText Addin
        {
            get { return addin; }
            set { addin = value; }
        }
    }

    /// <summary>
    /// Pairs a text with an integer version; nothing here compares versions.
    /// </summary>
    public class VersionedText
    {
        private int version;
        private string text;

        public int Version
        {
            get { return version; }
            set { version = value; }
        }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }
    }
}
