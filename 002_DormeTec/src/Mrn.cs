using System;
using System.Collections.Generic;

namespace DormeTec
{
    internal static class Mrn
    {
        public static string Find(string pdf, out string how) { throw new NotSupportedException(); }
        public static string FromText(string text) { throw new NotSupportedException(); }
        public static string FromRows(List<bool[]> rows) { throw new NotSupportedException(); }
    }
}
