// Stand-in for the maker's base library (RSG.Base.Windows): a plain window that shows an exception,
// with only the members that this project's code calls.
using System;
using System.Windows;
using System.Windows.Controls;

namespace RSG.Base.Windows
{
    /// <summary>
    /// Shows the exception's message and stack trace, and whom to contact about it.
    /// </summary>
    public class ExceptionStackTraceDlg : Window
    {
        public ExceptionStackTraceDlg(Exception e, string title, string contact)
        {
            Title = title;
            Width = 640;
            Height = 400;
            Content = new TextBox()
            {
                Text = String.Format("{0}\n\n{1}\n\nPlease contact {2}.", e.Message, e.StackTrace, contact),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }
    }
}
