// Stand-in for IIS's metabase behind System.DirectoryServices: IIS:// paths over MetaBase.xml beside this assembly.
using System;
using System.IO;
using System.Xml;
using System.Collections;

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		static readonly string metaBase = Path.Combine(Path.GetDirectoryName(typeof(DirectoryEntry).Assembly.Location), "MetaBase.xml");
		internal string location;
		string schemaClassName;
		/// <summary>
		/// Properties start empty and are never read from MetaBase.xml, so reading a value gives an
		/// empty collection, unlike the real class, which loads the entry's stored values.
		/// </summary>
		PropertyCollection properties = new PropertyCollection();

		// IIS://MACHINE/PATH is the key /LM/PATH
		public DirectoryEntry(string path) : this("/LM" + path.Substring(path.IndexOf('/', 6)), null)
		{
		}

		internal DirectoryEntry(string location, string schemaClassName)
		{
			this.location = location;
			this.schemaClassName = schemaClassName;
		}

		public string Name
		{
			get { return location.Substring(location.LastIndexOf('/') + 1); }
		}

		public string SchemaClassName
		{
			get { return schemaClassName ?? Find(Load(), location).Name; }
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(this); }
		}

		public PropertyCollection Properties
		{
			get { return properties; }
		}

		public object Invoke(string methodName, params object[] args)
		{
			// Only AppCreate and Delete are known and any other name throws NotSupportedException;
			// AppCreate only sets AppRoot among the uncommitted properties, while the real class
			// invokes the named method on the directory object.
			if (methodName == "AppCreate")
			{
				properties["AppRoot"][0] = location;
			}
			else if (methodName == "Delete" && Find(Load(), location + "/" + args[1]).Name.Equals(args[0]))
			{
				// removes the child key of that class and all below it
				XmlDocument doc = Load();
				XmlNodeList keys = doc.DocumentElement.SelectNodes("*");
				for (int i = keys.Count - 1; i >= 0; i--)
				{
					string at = ((XmlElement)keys[i]).GetAttribute("Location") + "/";
					if (at.StartsWith(location + "/" + args[1] + "/", StringComparison.OrdinalIgnoreCase))
					{
						doc.DocumentElement.RemoveChild(keys[i]);
					}
				}
				doc.Save(metaBase);
			}
			else
			{
				throw new NotSupportedException(methodName);
			}
			return null;
		}

		public void CommitChanges()
		{
			XmlDocument doc = Load();
			XmlElement key = Find(doc, location);
			if (schemaClassName != null)
			{
				// a key from Children.Add: IIS refuses one that exists
				if (key != null)
				{
					throw new InvalidOperationException("Cannot create a file when that file already exists.");
				}
				key = doc.CreateElement(schemaClassName);
				key.SetAttribute("Location", location);
				doc.DocumentElement.AppendChild(key);
				schemaClassName = null;
			}
			foreach (DictionaryEntry property in properties)
			{
				key.SetAttribute((string)property.Key, string.Join("|", ((ArrayList)property.Value).ToArray()));
			}
			doc.Save(metaBase);
		}

		internal static XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(metaBase);
			return doc;
		}

		static XmlElement Find(XmlDocument doc, string location)
		{
			foreach (XmlElement key in doc.DocumentElement.SelectNodes("*"))
			{
				if (string.Equals(key.GetAttribute("Location"), location, StringComparison.OrdinalIgnoreCase))
				{
					return key;
				}
			}
			return null;
		}
	}

	public class DirectoryEntries : IEnumerable
	{
		DirectoryEntry parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			this.parent = parent;
		}

		// the keys one level below, read at once
		public IEnumerator GetEnumerator()
		{
			ArrayList children = new ArrayList();
			foreach (XmlElement key in DirectoryEntry.Load().DocumentElement.SelectNodes("*"))
			{
				string at = key.GetAttribute("Location");
				if (at.StartsWith(parent.location + "/", StringComparison.OrdinalIgnoreCase) && at.LastIndexOf('/') == parent.location.Length)
				{
					children.Add(new DirectoryEntry(at, null));
				}
			}
			return children.GetEnumerator();
		}

		// the new key exists once committed
		public DirectoryEntry Add(string name, string schemaClassName)
		{
			return new DirectoryEntry(parent.location + "/" + name, schemaClassName);
		}
	}

	public class PropertyCollection : Hashtable
	{
		public PropertyValueCollection this[string name]
		{
			get
			{
				if (base[name] == null)
				{
					base[name] = new PropertyValueCollection();
				}
				return (PropertyValueCollection)base[name];
			}
		}
	}

	public class PropertyValueCollection : ArrayList
	{
		// setting the index one past the last value appends
		public override object this[int index]
		{
			set
			{
				if (index == Count)
				{
					Add(value);
				}
				else
				{
					base[index] = value;
				}
			}
		}
	}
}
