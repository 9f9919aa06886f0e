// Stand-in for Microsoft.Office.Core's custom document properties (office.dll): the collection that
// Document/Workbook/Presentation.CustomDocumentProperties returns. The owning stand-in document saves
// them to docProps/custom.xml of its package.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public enum MsoDocProperties
    {
        msoPropertyTypeNumber = 1,
        msoPropertyTypeBoolean = 2,
        msoPropertyTypeDate = 3,
        msoPropertyTypeString = 4,
        msoPropertyTypeFloat = 5
    }

    public class DocumentProperties : IEnumerable
    {
        private readonly List<DocumentProperty> _items = new List<DocumentProperty>();

        /// <summary>Raised when a property is added, changed or deleted (marks the document dirty).</summary>
        internal event Action Changed;

        public int Count => _items.Count;

        /// <summary>By name (case-insensitive) or 1-based index; a missing one throws, as Office does.</summary>
        public DocumentProperty this[object Index]
        {
            get
            {
                DocumentProperty found = Index is int i
                    ? (i >= 1 && i <= _items.Count ? _items[i - 1] : null)
                    : _items.FirstOrDefault(p => string.Equals(p.Name, Convert.ToString(Index), StringComparison.OrdinalIgnoreCase));
                if (found == null) throw new ArgumentException("Invalid procedure call or argument: " + Index);
                return found;
            }
        }

        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            if (_items.Any(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new COMException("A property named '" + Name + "' already exists.");
            }
            // Type, LinkToContent and LinkSource are ignored in this stub, whereas Office checks
            // the value against Type and can link the property to content.
            var property = new DocumentProperty(this, Name, Value);
            _items.Add(property);
            Changed?.Invoke();
            return property;
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();

        internal void Remove(DocumentProperty property)
        {
            _items.Remove(property);
            Changed?.Invoke();
        }

        internal void RaiseChanged() => Changed?.Invoke();

        /// <summary>Loads the properties read from a package without marking the document dirty.</summary>
        internal void Load(IEnumerable<KeyValuePair<string, string>> values)
        {
            _items.Clear();
            foreach (var pair in values) _items.Add(new DocumentProperty(this, pair.Key, pair.Value));
        }

        internal IEnumerable<KeyValuePair<string, string>> Snapshot()
        {
            return _items.Select(p => new KeyValuePair<string, string>(p.Name, Convert.ToString(p.Value) ?? string.Empty)).ToList();
        }
    }

    public class DocumentProperty
    {
        private readonly DocumentProperties _owner;
        private object _value;

        internal DocumentProperty(DocumentProperties owner, string name, object value)
        {
            _owner = owner;
            Name = name;
            _value = value;
        }

        public string Name { get; }

        /// <summary>
        /// Always string in this stub, unlike Office, which reports the type the property was added
        /// with.
        /// </summary>
        public MsoDocProperties Type => MsoDocProperties.msoPropertyTypeString;

        public object Value
        {
            get => _value;
            set { _value = value; _owner.RaiseChanged(); }
        }

        public void Delete() => _owner.Remove(this);
    }
}
