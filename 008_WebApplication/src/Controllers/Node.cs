/*
 * Mutable tree node holding a name, a numeric type, its own path, its parent's path and child
 * nodes.
 */
using System.Collections.Generic;

namespace WebApplication.Controllers
{
	public class Node
	{
		public string Name { get; set; }
		public int Type { get; set; }
		public string Path { get; set; }
		public string ParentPath { get; set; }
		/// <summary>
		/// Stays null until assigned, because no list is created here.
		/// </summary>
		public IList<Node> Children { get; set; }
	}
}
