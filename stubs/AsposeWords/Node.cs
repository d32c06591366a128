// Stand-in for Aspose.Words' node types (see Document.cs).
using System.Collections;
using System.Collections.Generic;
using DocumentFormat.OpenXml;

namespace Aspose.Words
{
    public class Node
    {
        internal readonly OpenXmlElement Element;
        internal Node(OpenXmlElement element) { Element = element; }

        public virtual Node Clone(bool isCloneChildren)
        {
            // Unlike Aspose.Words, a clone here is a plain Node unless the type overrides this, as
            // Row does.
            return new Node(isCloneChildren ? Element.CloneNode(true) : Element.CloneNode(false));
        }
    }

    public class NodeCollection : IEnumerable<Node>
    {
        private readonly List<Node> nodes;
        internal NodeCollection(List<Node> nodes) { this.nodes = nodes; }
        public int Count { get { return nodes.Count; } }
        public Node this[int index] { get { return nodes[index]; } }
        public IEnumerator<Node> GetEnumerator() { return nodes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return nodes.GetEnumerator(); }
    }
}
