// Stand-in for West Wind's Westwind.Utilities package: TimeUtils, ReflectionUtils and ValidationErrorCollection,
// written from Westwind.Licensing's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Westwind.Utilities
{
    public static class TimeUtils
    {
        /// <summary>
        /// The "no date" value; it fits SQL Server's datetime.
        /// </summary>
        public static readonly DateTime MIN_DATE_VALUE = new DateTime(1900, 1, 1);
    }

    public static class ReflectionUtils
    {
        public static object StringToTypedValue(string sourceString, Type targetType)
        {
            return Convert.ChangeType(sourceString, targetType, CultureInfo.InvariantCulture);
        }
    }

    public class ValidationError
    {
        public string Message { get; set; }
        public string FieldName { get; set; }
    }

    public class ValidationErrorCollection : List<ValidationError>
    {
        public void Add(string message, string fieldName)
        {
            Add(new ValidationError { Message = message, FieldName = fieldName });
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, this.Select(e => e.Message));
        }
    }
}
