// Stand-in for the LanDocs client library: the conditions of an object list query, checked by the
// in-process stand-in server.
using LanDocs.Constraints.Operations;

namespace LanDocs.Constraints
{
    public abstract class ConstraintElement
    {
        /// <summary> Whether an object with these field values meets the condition. </summary>
        internal abstract bool IsMatch(IReadOnlyDictionary<string, string> fields);
    }

    /// <summary> Joins conditions by AND or OR; an empty AND holds, an empty OR does not. </summary>
    public class ConstraintGroup : ConstraintElement
    {
        private readonly GroupOperation _operation;
        private readonly ConstraintElement[] _elements;

        public ConstraintGroup(GroupOperation operation, params ConstraintElement[] elements)
        {
            _operation = operation;
            _elements = elements;
        }

        internal override bool IsMatch(IReadOnlyDictionary<string, string> fields)
        {
            return _operation == GroupOperation.AND
                ? _elements.All(x => x.IsMatch(fields))
                : _elements.Any(x => x.IsMatch(fields));
        }
    }

    /// <summary> Compares a field with a value: LIKE holds when the field contains it, GEQ and LEQ compare ordinally. </summary>
    public class ConstraintComparison : ConstraintElement
    {
        private readonly ComparisonOperation _operation;
        private readonly string _fieldName;
        private readonly string _value;

        public ConstraintComparison(ComparisonOperation operation, string fieldName, string value)
        {
            _operation = operation;
            _fieldName = fieldName;
            _value = value;
        }

        internal override bool IsMatch(IReadOnlyDictionary<string, string> fields)
        {
            return fields.TryGetValue(_fieldName, out var field) && _operation switch
            {
                ComparisonOperation.LIKE => field.Contains(_value, StringComparison.Ordinal),
                ComparisonOperation.GEQ => string.CompareOrdinal(field, _value) >= 0,
                ComparisonOperation.LEQ => string.CompareOrdinal(field, _value) <= 0,
                _ => false
            };
        }
    }
}

namespace LanDocs.Constraints.Operations
{
    public enum GroupOperation
    {
        AND,
        OR
    }

    public enum ComparisonOperation
    {
        LIKE,
        GEQ,
        LEQ
    }
}
