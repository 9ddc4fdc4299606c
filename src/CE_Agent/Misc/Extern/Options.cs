using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;

namespace Mono.Options
{
    /// <summary>
    /// Delegate invoked by <see cref="Mono.Options.OptionSet.Parse(IEnumerable&lt;string&gt;)"/>.
    /// </summary>
    /// <param name="key">The option key.</param>
    /// <param name="value">The option value.</param>
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    /// <summary>
    /// An enumeration indicating if an option has an attached value.
    /// </summary>
    public enum OptionValueType
    {
        /// <summary>No value is taken.
        /// </summary>
        None,

        /// <summary>An optional value is taken.
        /// </summary>
        Optional,

        /// <summary>A value is required.
        /// </summary>
        Required,
    }
}
