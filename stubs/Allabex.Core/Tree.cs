// Stand-in for the platform's trees: nested nodes, written to XML node by node (each node's data packed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;

namespace Allabex.Core.Tree
{
	[Serializable]
	public class NodeData
	{
		public int Link { get; set; }
		public string Name { get; set; }
	}

	[Serializable]
	public class TreeNode<T> where T : NodeData
	{
		public T Data { get; set; }
		public List<TreeNode<T>> Children { get; } = new List<TreeNode<T>>();

		/// <summary>
		/// Все узлы, вложенные тоже.
		/// </summary>
		public IEnumerable<TreeNode<T>> Nodes
		{
			get { return Children.SelectMany(child => new[] { child }.Concat(child.Nodes)); }
		}
	}

	[Serializable]
	public class NodeTree<T> : TreeNode<T> where T : NodeData
	{
		public static readonly TreeProvider Provider = new TreeProvider();

		public class TreeProvider
		{
			public NodeTree<T> NewTree()
			{
				return new NodeTree<T>();
			}
		}
	}

	public class TreeXmlSerializationAdapter<T> where T : NodeData
	{
		private const string NODE = "Node";
		private const string DATA = "Data";

		public virtual XElement ToXml(TreeNode<T> node)
		{
			var data = new MemoryStream();
			if (node.Data != null) new BinaryFormatter().Serialize(data, node.Data);
			return new XElement(NODE, node.Data == null ? null : new XElement(DATA, Convert.ToBase64String(data.ToArray())), node.Children.Select(ToXml));
		}

		public virtual void FromXml(XElement element, TreeNode<T> node)
		{
			var data = element.Element(DATA);
			if (data != null) node.Data = (T)new BinaryFormatter().Deserialize(new MemoryStream(Convert.FromBase64String(data.Value)));
			foreach (var childElement in element.Elements(NODE))
			{
				var child = new TreeNode<T>();
				FromXml(childElement, child);
				node.Children.Add(child);
			}
		}
	}

	public static class NodeTreeXmlSerializer
	{
		public static void XmlSerialize<T, TAdapter>(NodeTree<T> tree, Stream stream) where T : NodeData where TAdapter : TreeXmlSerializationAdapter<T>, new()
		{
			new TAdapter().ToXml(tree).Save(stream);
		}

		public static NodeTree<T> XmlDeserialize<T, TAdapter>(Stream stream) where T : NodeData where TAdapter : TreeXmlSerializationAdapter<T>, new()
		{
			var tree = NodeTree<T>.Provider.NewTree();
			new TAdapter().FromXml(XElement.Load(stream), tree);
			return tree;
		}
	}
}
