/*
 * A tree node holding a path string and a list of children, empty at construction.
 */
using System.Collections.Generic;
using System.IO;

namespace Daltabex
{
    class NavItem
    {
        public NavItem(string path)
        {
            Path = path;
            Items = new List<NavItem>();
        }

        public string Path;
        public List<NavItem> Items;
    }
}
