/*
 * One menu item with an optional icon class and nested child items. The constructor sets every
 * string to empty and the children to an empty list, so views never meet null. HasImage tells the
 * view whether ImageClass holds any non-blank text.
 */
using System.Collections.Generic;

namespace ZenveRia.Core.Web.Modules.Shared
{
    public class MenuEntry
    {
		public MenuEntry()
		{
            Id = string.Empty;
            LinkUrl = string.Empty;
            ImageClass = string.Empty;
            Text = string.Empty;
            IsActive = false;
            ChildEntries = new List<MenuEntry>();
		}

        public string Id { get; set; }
        public string LinkUrl { get; set; }
        public string ImageClass { get; set; }
        public string Text { get; set; }
        public bool IsActive { get; set; }

        public bool HasImage { get { return !string.IsNullOrWhiteSpace(ImageClass); } }

        public List<MenuEntry> ChildEntries { get; set; }
    }
}
