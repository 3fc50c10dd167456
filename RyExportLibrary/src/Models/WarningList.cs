/*
 * Collects warnings in insertion order plus one separate main warning. SetMain replaces any
 * earlier main warning and does not add it to the list. All returns a read-only wrapper over the
 * live list, so later Adds show through it.
 */
using System.Collections.Generic;

namespace RyExportLibrary.Models
{
    class WarningList
    {
        internal Warning Main { get; private set; }
        internal IList<Warning> All { get { return _list.AsReadOnly(); } }
        private List<Warning> _list;
        internal WarningList()
        {
            // The 20 is only an initial capacity; the list grows past it.
            _list = new List<Warning>(20);
        }

        internal void SetMain(Warning warning)
        {
            Main = warning;
        }

        internal void SetMain(string warningMessage)
        {
            Main = new Warning(warningMessage);
        }

        internal void Add(Warning warning)
        {
            _list.Add(warning);
        }

        internal void Add(string warningMessage)
        {
            _list.Add(new Warning(warningMessage));
        }
    }
}
