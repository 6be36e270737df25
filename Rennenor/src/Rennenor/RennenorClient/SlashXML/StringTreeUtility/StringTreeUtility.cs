/*
 * Builds an in-memory tree of named string values addressed by slash-separated paths, with
 * repeated sibling names told apart by a bracketed index such as item[1]. AddChild with an empty
 * path creates the root; later calls find the parent through GetNode and append to it. When a name
 * is added a second time under the same parent, the existing node is renamed with [0] and the path
 * is recorded in indexedPaths with a counter. Each further duplicate then takes the next index.
 * ConvertToHighestIndexedPathString uses those counters to turn a plain path into one that points
 * at the newest duplicate.
 */
using System;
using System.Collections;
using Rennenor.RennenorClient.SlashXML;
using Rennenor.RennenorClient.SlashXML.StringUtility;

namespace Rennenor.RennenorClient.SlashXML.StringTreeUtility
{
    class StringTreeNode
    {
        public string name;
        public string data;
        /// <summary>
        /// Holds StringTreeNode objects in insertion order.
        /// </summary>
        public ArrayList child;
    }

    class IndexedPathString
    {
        public string path;
        /// <summary>
        /// The next index to hand out for duplicates at this path; it is 0 when the entry is
        /// created and increases by one per duplicate.
        /// </summary>
        public int curIndex;

        public IndexedPathString(string _path)
        {
            path = _path;
            curIndex = 0;
        }
    }

    class StringTree
    {
        private StringTreeNode root;
        /// <summary>
        /// Set by GetNode when a whole path resolves and by AddChild when a node is attached.
        /// </summary>
        private StringTreeNode lastNodeAccessed;

        private ArrayList indexedPaths = new ArrayList();

        public StringTree()
        {
            root = null;
            lastNodeAccessed = null;
        }

        /// <summary>
        /// Replaces any existing root, so the previous tree is dropped; indexedPaths is not
        /// cleared.
        /// </summary>
        private bool Init(string rootName, string rootData)
        {
            root = new StringTreeNode();
            root.name = rootName;
            root.data = rootData;
            root.child = new ArrayList();

            lastNodeAccessed = root;

            return true;
        }

        public string GetDataAt(string path)
        {
            StringTreeNode node = GetNode(path);
            if (node != null)
                return node.data;
            else
                return null;
        }

        /// <summary>
        /// The index is taken from the last bracket pair. An index of 0 also lets the bare name
        /// match, so a[0] matches nodes named a[0] or a, while a[2] matches only a[2]. A fragment
        /// without brackets gives an index length of -1 and must equal the node name exactly, so a
        /// plain a does not find a node renamed a[0]. int.Parse throws if the brackets hold
        /// anything but digits.
        /// </summary>
        private bool PathFragEquals(string indexedPathFrag, string testStr)
        {
            string pathFrag = indexedPathFrag;
            int closeBracketPos = indexedPathFrag.LastIndexOf("]");
            int openBracketPos = indexedPathFrag.LastIndexOf("[");
            int indexLength = closeBracketPos - openBracketPos - 1;
            if (indexLength > 0)
            {
                string nodeIndex = indexedPathFrag.Substring(openBracketPos + 1, indexLength);
                int numericIndex = int.Parse(nodeIndex);
                if (numericIndex == 0)
                    pathFrag = indexedPathFrag.Substring(0, openBracketPos);
            }

            if (indexedPathFrag == testStr ||
                pathFrag == testStr)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Returns the number inside the last bracket pair, or 0 when there are no brackets or they
        /// are empty.
        /// </summary>
        private int GetNodeStringIndex(string nodeStr)
        {
            int closeBracketPos = nodeStr.LastIndexOf("]");
            int openBracketPos = nodeStr.LastIndexOf("[");
            int indexLength = closeBracketPos - openBracketPos - 1;
            if (indexLength > 0)
            {
                string nodeIndex = nodeStr.Substring(openBracketPos + 1, indexLength);
                return int.Parse(nodeIndex);
            }
            else
            {
                return 0;
            }
        }

        public StringTreeNode GetNode(string path)
        {
            StringTreeNode curNode = null;

            int fragI = 0;
            string fragStr = "";

            while (true)
            {
                // The first fragment is always checked against the root name; the loop ends when
                // GetFragment returns null for a later position.
                if (fragI == 0)
                    fragStr = PathString.GetFragment(path, 0);
                else
                {
                    string _fragStr = PathString.GetFragment(path, fragI);
                    if (_fragStr == null)
                        break;

                    fragStr = _fragStr;
                }

                if (curNode == null && PathFragEquals(fragStr, root.name))
                {
                    curNode = root;
                }
                else if (curNode == null)
                {
                    return null;
                }
                else
                {
                    bool foundChildInPath = false;

                    // The bracket index is tried first as a direct child position. That position
                    // is only a guess, so the name is checked before the node is taken. Index 0,
                    // or an index past the end, goes straight to the linear scan.
                    int indexFromFragStr = GetNodeStringIndex(fragStr);
                    if (indexFromFragStr > 0 && indexFromFragStr < curNode.child.Count)
                    {
                        StringTreeNode checkNode = (StringTreeNode)curNode.child[indexFromFragStr];
                        if (PathFragEquals(fragStr, checkNode.name))
                        {
                            curNode = checkNode;
                            foundChildInPath = true;
                        }
                    }
                    if (!foundChildInPath)
                    {
                        for (int i = 0; i < curNode.child.Count; i++)
                        {
                            StringTreeNode checkNode = (StringTreeNode)curNode.child[i];
                            if (PathFragEquals(fragStr, checkNode.name))
                            {
                                curNode = checkNode;
                                foundChildInPath = true;
                                break;
                            }
                        }
                    }

                    // Any fragment with no matching child makes the whole lookup fail and leaves
                    // lastNodeAccessed unchanged.
                    if (!foundChildInPath)
                        return null;

                }

                fragI++;
            }

            lastNodeAccessed = curNode;
            return curNode;
        }

        /// <summary>
        /// For each growing prefix that is recorded as duplicated, this appends [curIndex - 1], the
        /// last index handed out. After root/a has been added three times, curIndex is 3, so
        /// root/a/b becomes root/a[2]/b.
        /// </summary>
        public string ConvertToHighestIndexedPathString(string path)
        {
            string ret = "";
            string curPath = "";
            int frag = 0;
            while (true)
            {
                string thisFrag = PathString.GetFragment(path, frag);
                if (thisFrag == null)
                    break;

                if (frag == 0)
                {
                    curPath += thisFrag;
                    ret += thisFrag;
                }
                else
                {
                    curPath += "/" + thisFrag;
                    ret += "/" + thisFrag;
                }

                // The lookup uses ret, which already carries brackets added for earlier fragments,
                // so it matches only paths recorded in that indexed form.
                IndexedPathString indexedPathInfo = FindIndexedPathString(ret);
                if (indexedPathInfo != null)
                {
                    ret += "[" + (indexedPathInfo.curIndex - 1) + "]";
                }

                frag++;
            }

            return ret;
        }

        private IndexedPathString FindIndexedPathString(string path)
        {
            foreach (IndexedPathString indexedPathInfo in indexedPaths)
            {
                if (indexedPathInfo.path == path)
                    return indexedPathInfo;
            }

            return null;
        }

        public bool AddChild(string path, string name, string data)
        {
            if (path == "")
                return Init(name, data);
            
            // This finds the existing sibling only while it still has its plain name, so the
            // rename and the new indexedPaths entry happen once per path; the third add of a name
            // skips this branch.
            StringTreeNode curNode = GetNode(path + "/" + name);
            if (curNode != null)
            {
                IndexedPathString indexedPathInfo = new IndexedPathString(path + "/" + name);
                indexedPaths.Add(indexedPathInfo);

                // The first node with this name becomes name[0], and the counter moves to 1.
                curNode.name = curNode.name + "[" + indexedPathInfo.curIndex + "]";

                indexedPathInfo.curIndex++;
            }

            // Once a path is recorded, each new node under it takes the counter's value: the
            // second add becomes name[1], the third name[2].
            for (int i = 0; i < indexedPaths.Count; i++)
            {
                IndexedPathString indexedPathInfo = (IndexedPathString)indexedPaths[i];
                if (indexedPathInfo.path == path + "/" + name)
                {
                    name = name + "[" + indexedPathInfo.curIndex + "]";

                    indexedPathInfo.curIndex++;
                    break;
                }
            }

            StringTreeNode newNode = new StringTreeNode();

            newNode.name = name;
            newNode.data = data;
            newNode.child = new ArrayList();

            // Returns false when the parent path does not resolve; in that case the new node is
            // not attached.
            StringTreeNode parentNode = GetNode(path);
            if (parentNode != null)
            {
                lastNodeAccessed = newNode;

                parentNode.child.Add(newNode);
                return true;
            }

            return false;
        }

        public StringTreeNode GetLastNodeAccessed()
        {
            return lastNodeAccessed;
        }
    }
}
