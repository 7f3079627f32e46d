/*
 * Carries six related text fields of an XML fragment (root node name, start and end fragments,
 * start node, contents and an empty-string value) as one plain object.
 */
namespace RC600_Editor.Classes
{
    public class RcXmlFrag
    {
        public RcXmlFrag()
        {

        }

        /// <summary>
        /// Assigns each argument to its same-named property without any checks, so null arguments
        /// leave those properties null.
        /// </summary>
        public RcXmlFrag(string rootNodeName, string startFrag, string endFrag, string startNode, string contents, string emptyStringValue)
        {
            RootNodeName = rootNodeName;
            StartFrag = startFrag;
            EndFrag = endFrag;
            StartNode = startNode;
            Contents = contents;
            EmptyStringValue = emptyStringValue;
        }

        public string RootNodeName { get; set; }

        public string StartNode { get; set; }

        public string StartFrag { get; set; }

        public string EndFrag { get; set; }

        public string Contents { get; set; }

        public string EmptyStringValue { get; set; }
    }
}
