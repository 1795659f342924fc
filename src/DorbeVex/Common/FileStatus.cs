using System;
using System.ComponentModel;
using System.Reflection;

namespace DorbeVex.Common
{
    /// <summary>
    /// Where a file is in a backup run.
    /// </summary>
    public enum FileStatus
    {
        Unspecified,
        Initial,
        Preparing,
        Prepared,
        Creating,
        Caching,
        Diffing,
        Protecting,
        Uploading,
        [Description("Waiting for reconnect")]
        WaitingForReconnect,
        Uploaded,
        Protected,
        Processed,
        Ok,
        Failed,
        Cancelled,
        [Description("Path length exceeded")]
        PathLengthExceeded,
        [Description("Case mismatch")]
        CaseMissMatch,
        [Description("Server failed")]
        SaControllerFailed
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The value's Description attribute, else its name.
        /// </summary>
        public static string Description(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? value.ToString() : attribute.Description;
        }

        public static string GetEnumDescription(this Enum value)
        {
            return value.Description();
        }

        /// <summary>
        /// The name of the value, or its number when it has none.
        /// </summary>
        public static string Name(this Enum value)
        {
            return Enum.GetName(value.GetType(), value) ?? value.ToString();
        }
    }
}
