using System;
using System.Collections.Generic;

namespace DormeTec
{
    internal class PdfFile
    {
        internal class Page
        {
            public int Number;
            public double[] Box;
            public double Rotate;
            public Dictionary<string, string> Resources;
            public Dictionary<string, string> Body;
        }

        public PdfFile(string path) { throw new NotSupportedException(); }
        public List<Page> Pages() { throw new NotSupportedException(); }
        public int Add(string head, byte[] data) { throw new NotSupportedException(); }
        public Dictionary<string, string> Dict(string value) { throw new NotSupportedException(); }
        public static string Text(Dictionary<string, string> dict) { throw new NotSupportedException(); }
        public string References(Dictionary<string, string> body) { throw new NotSupportedException(); }
        public void Replace(int number, string text) { throw new NotSupportedException(); }
        public void Save(string path) { throw new NotSupportedException(); }
    }
}
