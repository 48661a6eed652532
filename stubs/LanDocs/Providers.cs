// Stand-in for the LanDocs client library and its server: both providers work against one
// in-process store that plays the server.
using System.Data;
using LanDocs.Constraints;
using LanDocs.Options;
using LanDocs.Services.BMService31;

namespace LanDocs.Providers
{
    public interface ILanDocsProvider
    {
        /// <summary> Connects to the server; false or an exception when it can't. </summary>
        bool Connect(bool throwOnError);

        /// <summary> Creates an object of the kind <paramref name="objectName"/> and returns its id. </summary>
        long CreateObject(long operationTypeId, string objectName, string parentId, string[] fieldNames, string[] values);

        /// <summary> The objects of a kind that meet the constraints, in the first table of the result. </summary>
        DataSet GetObjectList(string objectName, GroupAttributes attributes, string[]? fieldNames, ConstraintGroup constraints);
    }

    /// <summary> The part the SOAP and the WebAPI providers share. </summary>
    public abstract class LanDocsProvider : ILanDocsProvider
    {
        private readonly LanDocsServerOptions _options;
        private bool _connected;

        protected LanDocsProvider(LanDocsServerOptions options)
        {
            _options = options;
        }

        public bool Connect(bool throwOnError)
        {
            _connected = !string.IsNullOrWhiteSpace(_options?.ServerAddress);
            if (!_connected && throwOnError)
            {
                throw new InvalidOperationException("The connection options name no server address.");
            }

            return _connected;
        }

        public long CreateObject(long operationTypeId, string objectName, string parentId, string[] fieldNames, string[] values)
        {
            CheckConnected();
            return LanDocsServerStandIn.Create(objectName, fieldNames, values);
        }

        public DataSet GetObjectList(string objectName, GroupAttributes attributes, string[]? fieldNames, ConstraintGroup constraints)
        {
            CheckConnected();
            return LanDocsServerStandIn.Select(objectName, fieldNames, constraints);
        }

        private void CheckConnected()
        {
            if (!_connected)
            {
                throw new InvalidOperationException("Not connected.");
            }
        }
    }

    /// <summary> Stand-in for the LanDocs server: objects kept in memory for the process. </summary>
    internal static class LanDocsServerStandIn
    {
        private static readonly List<(string Kind, Dictionary<string, string> Fields)> Objects = new();

        internal static long Create(string kind, string[] fieldNames, string[] values)
        {
            if (fieldNames.Length != values.Length)
            {
                throw new ArgumentException("Field names and values differ in number.");
            }

            lock (Objects)
            {
                Objects.Add((kind, fieldNames.Zip(values).ToDictionary(x => x.First, x => x.Second)));
                return Objects.Count;
            }
        }

        internal static DataSet Select(string kind, string[]? fieldNames, ConstraintElement constraints)
        {
            Dictionary<string, string>[] matches;
            lock (Objects)
            {
                matches = Objects.Where(x => x.Kind == kind && constraints.IsMatch(x.Fields)).Select(x => x.Fields).ToArray();
            }

            var table = new DataTable(kind);
            foreach (var name in matches.SelectMany(x => x.Keys).Distinct().Where(x => fieldNames == null || fieldNames.Contains(x)))
            {
                table.Columns.Add(name);
            }

            foreach (var fields in matches)
            {
                var row = table.NewRow();
                foreach (DataColumn column in table.Columns)
                {
                    row[column] = (object?)fields.GetValueOrDefault(column.ColumnName) ?? DBNull.Value;
                }

                table.Rows.Add(row);
            }

            var dataSet = new DataSet();
            dataSet.Tables.Add(table);
            return dataSet;
        }
    }
}

namespace LanDocs.Providers.SOAP
{
    public class LanDocsSOAPProvider : LanDocsProvider
    {
        public LanDocsSOAPProvider(LanDocsServerOptions options) : base(options)
        {
        }
    }
}

namespace LanDocs.Providers.WebAPI
{
    public class LanDocsWebAPIProvider : LanDocsProvider
    {
        public LanDocsWebAPIProvider(LanDocsServerOptions options) : base(options)
        {
        }
    }
}

namespace LanDocs.Services.BMService31
{
    /// <summary> Which system attributes the object list holds beside the object's fields. </summary>
    public enum GroupAttributes
    {
        WithoutAttributes
    }
}
