/*
 * Parses XML into a StringTree whose nodes are addressed by slash-separated element paths, storing
 * each element's text as node data. One of the Load methods must run first; until then every
 * getter returns null or 0. Each load stores its tree on the reader, replacing any earlier one.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using Rennenor.RennenorClient.SlashXML.StringUtility;
using Rennenor.RennenorClient.SlashXML.StringTreeUtility;

namespace Rennenor.RennenorClient.SlashXML
{
	internal class SlashXMLReader
	{
		private StringTree xmlStringTree;

		public StringTreeNode GetLastNodeAccessed()
		{
			if (xmlStringTree == null)
			{
				return null;
			}
			return xmlStringTree.GetLastNodeAccessed();
		}

		public StringTreeNode GetNode(string path)
		{
			if (xmlStringTree == null)
			{
				return null;
			}
			return xmlStringTree.GetNode(path);
		}

		public string GetDataAt(string path)
		{
			if (xmlStringTree == null)
			{
				return null;
			}
			
			return xmlStringTree.GetDataAt(path);
		}

		/// <summary>
		/// Counts children of path whose name, with any [..] suffix removed, equals childName, so
		/// item[2] counts as item. Returns 0 when nothing is loaded or the path is missing.
		/// </summary>
		public int GetNumChildren(string path, string childName)
		{
			int numChildren = 0;

			if (xmlStringTree == null)
			{
				return 0;
			}

			StringTreeNode node = xmlStringTree.GetNode(path);

			if (node == null)
			{
				return 0;
			}

			ArrayList childList = node.child;

			foreach (StringTreeNode child in childList)
			{
				int indexOfLB = child.name.IndexOf("[");

				if (indexOfLB == -1)
				{
						indexOfLB = child.name.Length;
				}

				string newName = child.name.Substring(0, indexOfLB);

				if (newName == childName)
				{
					numChildren++;
				}
			}

			return numChildren;
		}
		
		/// <summary>
		/// Returns null when the file is missing; the reader is closed even if parsing throws.
		/// </summary>
		public StringTree LoadXMLFile(string filename)
		{
			FileInfo xmlfileinfo = new FileInfo(filename);

			if (!File.Exists(filename))
			{
				return null;
			}

			FileStream fs = xmlfileinfo.Open(FileMode.Open, FileAccess.Read);

			StreamReader xmlreader = new StreamReader(fs);

			StringTree _xmlStringTree;

			try
			{
				_xmlStringTree = LoadXML(new XmlTextReader(xmlreader));
			}
			finally
			{
				xmlreader.Close();
			}

			return _xmlStringTree;
		}

		public StringTree LoadXMLString(string xmlText)
		{
			StringReader sreader = new StringReader(xmlText);

			return LoadXML(new System.Xml.XmlTextReader(sreader));
		}

		/// <summary>
		/// Walks the XML with external resolution turned off and whitespace skipped. curPath tracks
		/// the open elements; each element is added under the path
		/// ConvertToHighestIndexedPathString gives for curPath, and text goes to whatever node
		/// GetLastNodeAccessed returns at that moment.
		/// </summary>
		public StringTree LoadXML(XmlTextReader xmlReader)
		{
			if (xmlReader == null)
			{
				return null;
			}

			xmlReader.XmlResolver = null;

			StringTree xmlStringTree = null;
			string data = "null";
			string name = "null";
			int depth = -1;

			xmlStringTree = new StringTree();
			
			string curPath = "";
			xmlReader.WhitespaceHandling = WhitespaceHandling.None;

			while (xmlReader.Read())
			{
				switch (xmlReader.NodeType)
				{
					case XmlNodeType.Element:
						data = "null";
						name = xmlReader.LocalName;
						
						xmlStringTree.AddChild(xmlStringTree.ConvertToHighestIndexedPathString(curPath), name, "null");

						if (curPath != "")
						{
							curPath = curPath + "/" + name;
						}
						else
						{
							curPath = name;
						}

						depth++;

						// An empty element has no EndElement, so its path fragment is removed
						// here.
						if (xmlReader.IsEmptyElement)
						{
							curPath = PathString.RemoveLastFragment(curPath);
							depth--;
						}

						break;

					case XmlNodeType.Text:
						data = xmlReader.Value;

						xmlStringTree.GetLastNodeAccessed().data = data;
						break;

					case XmlNodeType.EndElement:
						curPath = PathString.RemoveLastFragment(curPath);
						depth--;
						break;
				}
			}
			
			this.xmlStringTree = xmlStringTree;

			return xmlStringTree;
		}
	}
}
