using System;
using System.Collections.Generic;
using RSG.Base.Collections;
using RSG.Base.Logging.Universal;
using System.ComponentModel;

namespace UniversalLogAssembly
{
    /// <summary>
    /// The menu top level menu item interface
    /// </summary>
    public interface IUniversalLogViewMenuItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Item Name
        /// </summary>
        string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Is item checkable?
        /// </summary>
        bool IsCheckable
        {
            get;
        }

        /// <summary>
        /// List of child items
        /// </summary>
        ObservableDictionary<string, IUniversalLogViewMenuItem> Children 
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Apply returns false to exclude an object; GetFilteredObject yields the state object that is
    /// tested, such as the message.
    /// </summary>
    public interface IULogFilterItem
    {


        /// <summary>
        /// retreives the underlying state object (i.e. the message).
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        object GetFilteredObject(object input);

        /// <summary>
        /// Apply the filter option
        /// </summary>
        /// <param name="filterObject"></param>
        /// <returns></returns>
        bool Apply(Object filterObject);
     
    }
}
