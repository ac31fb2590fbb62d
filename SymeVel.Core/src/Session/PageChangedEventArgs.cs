/*
 * Carries the page, and optionally an edit object, that a page-change event reports to its
 * handlers.
 */
using System;
using SymeVel.Core.Model;

namespace SymeVel.Core.Session;

public sealed class PageChangedEventArgs : EventArgs
{
    public PageChangedEventArgs(PageEntry page, EditObject? obj = null)
    {
        Page = page;
        Object = obj;
    }

    public PageEntry Page { get; }
    public EditObject? Object { get; }
}
