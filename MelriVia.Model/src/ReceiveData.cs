/*
 * Holds a received request's method name, parameters and system type, all as strings.
 */
using System;

namespace MelriVia.Model
{
    public class ReceiveData
    {
        public String Method { get; set; }
        public String Params { get; set; }

        public String SystemType { get; set; }
    }
}
