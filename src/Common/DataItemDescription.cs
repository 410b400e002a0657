/*
 * Carries one System.Type in a public, settable field.
 */
using System;

namespace Common
{
    public class DataItemDescription
    {
        public Type Type;
    }
}
