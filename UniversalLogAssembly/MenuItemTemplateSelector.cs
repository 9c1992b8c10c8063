/*
 * Chooses how a menu entry is drawn. An entry whose value is a ULogFilterStringMatch gets the
 * "editableTextMenuItem" template, and any other item gets "menuTemplate". Both templates are
 * looked up as resources from the container.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using RSG.Base.Collections;
using RSG.Base.Editor;

namespace UniversalLogAssembly
{
    public class MenuItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement fe = container as FrameworkElement;
            if (fe != null && item != null)
            {
                // Writes the runtime type of each item to the console on every call.
                Console.WriteLine("Type {0}", item.GetType());

                if (item is KeyValuePair<string, IUniversalLogViewMenuItem>)
                {
                    if (((KeyValuePair<string, IUniversalLogViewMenuItem>)item).Value is ULogFilterStringMatch)
                    {
                        return fe.FindResource("editableTextMenuItem") as DataTemplate;
                    }
                }
            }
            return fe.FindResource("menuTemplate") as DataTemplate;
        }
    }
}
