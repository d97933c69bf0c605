using System;
using System.Collections.Generic;
using Fennedor.Controls;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
    // One entry of the lobby's sort menu. The lobby sorts the workspace lists with the selected entry
    // (MainMenuViewModel casts the selection to IComparer<PresentationModel> for DynamicData's Sort).
    public class WorkspaceSortOption : IComparer<PresentationModel>
    {
        public WorkspaceSortOption(SortOption sortOption, ReactivIconKind icon)
        {
            this.SortOption = sortOption;
            this.Icon = icon;
        }

        public SortOption SortOption { get; }

        public ReactivIconKind Icon { get; }

        // Titles and last-opened dates are the values the lobby lists refresh on.
        public int Compare(PresentationModel x, PresentationModel y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            switch (this.SortOption)
            {
                case SortOption.AlphabeticalDescending:
                case SortOption.NameDescending:
                    return StringComparer.CurrentCultureIgnoreCase.Compare(y.Title, x.Title);
                case SortOption.OldestToNewest:
                case SortOption.DateTimeAscending:
                    return x.LastOpenedDate.CompareTo(y.LastOpenedDate);
                case SortOption.NewestToOldest:
                case SortOption.DateTimeDescending:
                    return y.LastOpenedDate.CompareTo(x.LastOpenedDate);
                default:
                    return StringComparer.CurrentCultureIgnoreCase.Compare(x.Title, y.Title);
            }
        }
    }
}
