using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel
{
    /// <summary>
    /// An enum value offered in a combo box of the remote UI.
    /// </summary>
    [DataContract]
    internal sealed class ChoiceItem
    {
        private ChoiceItem(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        /// <summary>
        /// Gets the enum value, as an integer.
        /// </summary>
        [DataMember]
        public int Value { get; private set; }

        /// <summary>
        /// Gets the readable name of the value.
        /// </summary>
        [DataMember]
        public string DisplayName { get; private set; }

        /// <summary>
        /// Lists the defined values of <typeparamref name="TEnum"/> (0 only when <paramref name="includeNone"/>),
        /// plus <paramref name="current"/> when it isn't one of them (a combination of flags, for instance).
        /// </summary>
        public static List<ChoiceItem> ListFor<TEnum>(TEnum current, bool includeNone)
            where TEnum : struct, Enum
        {
            // Distinct collapses enum names that share a value, which GetValues lists once per
            // name.
            var values = Enum.GetValues(typeof(TEnum)).Cast<TEnum>().Distinct()
                .Where(v => includeNone || Convert.ToInt64(v) != 0)
                .ToList();

            // Adds a value that no single name matches, such as a flags combination or a 0 left
            // out above, so the current selection can be shown.
            if (!values.Contains(current))
            {
                values.Add(current);
            }

            // Values must fit in an int, or Convert.ToInt32 throws. Names lose leading underscores
            // and have other underscores turned into spaces: "_A_B, C" becomes "A B, C".
            return values
                .Select(v => new ChoiceItem(
                    Convert.ToInt32(v),
                    string.Join(", ", v.ToString().Split(new[] { ", " }, StringSplitOptions.None).Select(n => n.TrimStart('_').Replace('_', ' ')))))
                .ToList();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
