// Stand-in for the maker's Velvetra.Dordelin.License types, with the members that SignRequestHandler reads.
using System.Collections.Generic;

namespace Velvetra.Dordelin.License
{
    public class OperationItem
    {
        public string name;
    }

    public class OperationDetails
    {
        public OperationItem type;
        public List<OperationItem> subtypes;
        public List<OperationItem> modes;
        public List<OperationItem> allowedOptions;
    }

    public class PassThroughValidator
    {
    }
}
