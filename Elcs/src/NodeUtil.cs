/*
 * Helpers for walking and counting node lists. CChainIterator steps along NextNode through a
 * statement or member chain, starting from the given node itself, while NodeUtil counts either
 * binary-operator lists nested through Operand2 or plain NextNode chains.
 */
namespace Elcs
{
    class CChainIterator
    {
        BASENODE chainStartNode; // The node to start the whole iteration (this requires the whole chain).
        BASENODE currentNode;
        bool isStatementChain;
        bool started;

        /// <summary>
        /// Calls Reset, so an invalid start node throws LogicError already at construction.
        /// </summary>
        internal CChainIterator(BASENODE start)
        {
            chainStartNode = start;
            Reset();
        }

        internal BASENODE Current()
        {
            if (currentNode == null || !started)
            {
                return null;
            }
            return currentNode;
        }

        internal bool MoveNext()
        {
            // The first call yields the start node itself, not its successor.
            if (!started)
            {
                started = true;
                currentNode = chainStartNode;
            }
            else if (isStatementChain)
            {
                // The cast throws InvalidCastException if a non-statement node is linked in; the
                // member branch likewise requires MEMBERNODE.
                currentNode = ((STATEMENTNODE)currentNode).NextNode;
            }
            else
            {
                currentNode = ((MEMBERNODE)currentNode).NextNode;
            }
            return currentNode != null;
        }

        internal void Reset()
        {
            // Only statement nodes and member-group nodes may start a chain.
            if (chainStartNode == null || (!chainStartNode.IsStatement && !chainStartNode.InGroup(NODEGROUP.MEMBER)))
            {
                throw new LogicError("CChainIterator");
            }

            currentNode = null;
            started = false;
            isStatementChain = chainStartNode != null && chainStartNode.IsStatement;
        }
    }

    static class NodeUtil
    {
        /// <summary>
        /// A list of kind listKind is nested binary nodes with the rest in Operand2, and its last
        /// element is a non-list node counted once. E.g. LIST(a, LIST(b, c)) gives 2 list nodes
        /// plus tail c, so 3; a lone non-list node gives 1, null gives 0.
        /// </summary>
        internal static int CountAnyBinOpListNode(BASENODE listNode, NODEKIND listKind)
        {
            int count = 0;
            while (listNode != null && listNode.Kind == listKind)
            {
                BINOPNODE thisbin = listNode.AsANYBINOP;
                listNode = (thisbin != null) ? thisbin.Operand2 : null;
                count++;
            }
            if (listNode != null)
            {
                count++;
            }
            return count;
        }

        internal static int CountBinOpListNode(BASENODE pNode)
        {
            return CountAnyBinOpListNode(pNode, NODEKIND.LIST);
        }

        internal static int CountLinkedListNode(BASENODE node)
        {
            // Counts the node itself and every successor through NextNode; null gives 0.
            int count = 0;
            while (node != null)
            {
                count++;
                node = node.NextNode;
            }
            return count;
        }
    }
}
