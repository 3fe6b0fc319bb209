// Stand-in for the CCS SDK: CSI.Core's property bag and the CSM business exception.
using System;
using System.Collections.Generic;

namespace CSI.Core
{
    public class PropertyBag
    {
        public static readonly PropertyBag Instance = new PropertyBag();

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }
}

namespace Symantec.CSM.Business.Shared
{
    public class StandardException : Exception
    {
        public StandardException(string message) : base(message)
        {
        }
    }
}
