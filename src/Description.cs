using System;

namespace DorreBex
{
    internal class Description : Attribute
    {
        public string Text;

        public Description(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Falls back to the value's own name when it is no single member or has no Description
        /// attribute.
        /// </summary>
        public static explicit operator Description(Enum en)
        {
            var field = en.GetType().GetField(en.ToString());
            return (field == null ? null : Attribute.GetCustomAttribute(field, typeof(Description)) as Description) ?? new Description(en.ToString());
        }
    }
}
