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
        /// Falls back to the enum member's own name when it has no Description attribute.
        /// </summary>
        public static explicit operator Description(Enum en)
        {
            return Attribute.GetCustomAttribute(en.GetType().GetField(en.ToString()), typeof(Description)) as Description ?? new Description(en.ToString());
        }
    }
}
