/*
 * Base model for the site's pages, plus the navigation menu it builds. Constructing it with a
 * NancyContext creates a PageMenuViewModel. That menu reads the current user's admin, customer and
 * user claims and the request path. It then lists menu entries in a fixed order, includes
 * role-dependent entries, and marks the active entry by path prefix. The idle timeout and logout
 * URL are read from WebConfig on each access for the layout to use.
 */
using System;
using System.Collections.Generic;
using Nancy;
using Nancy.Security;

using ZenveRia.Core.Data;
using static ZenveRia.Core.Web.Configuration.Settings;

namespace ZenveRia.Core.Web.Modules.Shared
{
    public class LayoutViewModel
    {
        /// <summary>
        /// Leaves PageMenuViewModel null, so a page model built this way carries no menu.
        /// </summary>
        public LayoutViewModel()
        {
            // no default actions..
        }

        public LayoutViewModel(NancyContext context)
        {
            PageMenuViewModel = new PageMenuViewModel(context);
        }

        public PageMenuViewModel PageMenuViewModel { get; set; }

        /// <summary>
        /// Read from configuration on every access rather than stored.
        /// </summary>
        public int IdleTimeoutMinutes
        {
            get { return WebConfig.IdleTimeoutMinutes; }
        }

        public string LogoutUrl
        {
            // Appends /account/logout to the configured server URL.
            get { return string.Format("{0}/account/logout", WebConfig.ServerUrl); }
        }
    }

    public class PageMenuViewModel
    {
        /// <summary>
        /// Captures the third path segment, so /Chamber/Status/42 yields 42. Because \w stops at
        /// characters such as '-', the segment ab-cd yields ab.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ChamberParser =
            new System.Text.RegularExpressions.Regex(@"/\w+/\w+/(\w+)");

        public PageMenuViewModel(NancyContext context)
        {
            // Roles come from claims. A user may hold several, and each menu section checks only
            // the ones it needs.
            bool isAdmin = context.CurrentUser.HasClaim("admin");
            bool isCustomerAdmin = context.CurrentUser.HasClaim("customer");
            bool isUser = context.CurrentUser.HasClaim("user");

            // Active flags compare this path by prefix, and the comparison is case-sensitive. So
            // /index does not mark Home active, and the root path / marks no entry.
            string url = context.Request.Path;
            // Home and Exports are shown to every user.
            PageMenuEntries = new List<MenuEntry>
            {
                new MenuEntry
                {
                    LinkUrl = "/Index",
                    ImageClass = "fa fa-home",
                    Text = "Home",
                    IsActive = url.StartsWith("/Index"),
                },
                new MenuEntry
                {
                    LinkUrl = "/Export/Index",
                    ImageClass = "fa fa-cloud-download",
                    Text = "Exports",
                    IsActive = url.StartsWith("/Export"),
                },
            };

            // The Chambers entry needs at least one of the three role claims; a user with none
            // sees no Chambers entry.
            if (isUser || isCustomerAdmin || isAdmin)
            {
                bool isChambers = url.StartsWith("/Chamber");
                var chamberEntry = new MenuEntry
                {
                    Id = "menuChamber",
                    LinkUrl = "/Chamber/Index",
                    ImageClass = "fa fa-dashboard",
                    Text = "Chambers",
                    IsActive = isChambers,
                };

                //Add child elements of Chamber ONLY for individual links!
                if (url.StartsWith("/Chamber/Details") ||
                    url.StartsWith("/Chamber/Status") ||
                    url.StartsWith("/Chamber/Edit") ||
                    url.StartsWith("/Chamber/Users") ||
                    url.StartsWith("/Chamber/Control"))
                {
                    // With fewer than three path segments, such as /Chamber/Details alone, the
                    // match fails and id is empty, so the child links end in a slash.
                    string id = ChamberParser.Match(url).Groups[1].Value;
                    // Children are ordered Profile, Users (customer or admin only), then Status.
                    // Edit and Control paths also get these children, but none of them is marked
                    // active there.
                    chamberEntry.ChildEntries = new List<MenuEntry>();
                    chamberEntry.ChildEntries.Add(new MenuEntry {
                        Text = "Profile", 
                        LinkUrl = "/Chamber/Details/" + id,
                        IsActive = url.StartsWith("/Chamber/Details")
                    });
                    if (isCustomerAdmin || isAdmin)
                    {
                        chamberEntry.ChildEntries.Add(new MenuEntry
                        {
                            Text = "Users",
                            LinkUrl = "/Chamber/Users/" + id,
                            IsActive = url.StartsWith("/Chamber/Users")
                        });
                    }
                    chamberEntry.ChildEntries.Add(new MenuEntry {
                        Text = "Status", 
                        LinkUrl = "/Chamber/Status/" + id,
                        IsActive = url.StartsWith("/Chamber/Status")
                    });
                }

                PageMenuEntries.Add(chamberEntry);
            }

            // Shown to customer admins and admins. The /User prefix check matches any path that
            // begins with /User.
            if (isCustomerAdmin || isAdmin)
            {
                PageMenuEntries.Add(new MenuEntry
                {
                    LinkUrl = "/User/Index",
                    ImageClass = "fa fa-group",
                    Text = "Users",
                    IsActive = url.StartsWith("/User"),
                });
            }

            // The Customers list is shown only to admins.
            if (isAdmin)
            {
                PageMenuEntries.Add(new MenuEntry
                {
                    LinkUrl = "/Customer/Index",
                    ImageClass = "fa fa-key",
                    Text = "Customers",
                    IsActive = url.StartsWith("/Customer"),
                });
            }

            // Profile and Support are added for every user after the role sections, so their
            // position in the list shifts with the user's roles.
            PageMenuEntries.Add(new MenuEntry
            {
                LinkUrl = "/Account/Manage",
                ImageClass = "fa fa-cog",
                Text = "Profile",
                IsActive = url.StartsWith("/Account"),
            });

			PageMenuEntries.Add(new MenuEntry
			{
				LinkUrl = "/Support",
				ImageClass = "fa fa-support",
				Text = "Support",
				IsActive = url.StartsWith("/Support"),
			});

            // Settings comes last and only for admins, which matches the admin claim that the
            // Settings routes demand.
            if (isAdmin)
            {
                PageMenuEntries.Add(new MenuEntry
                {
                    LinkUrl = "/Settings",
                    ImageClass = "fa fa-wrench",
                    Text = "Settings",
                    IsActive = url.StartsWith("/Settings"),
                });
            }
        }

        public List<MenuEntry> PageMenuEntries { get; set; }
    }
}
