/*
 * Maps one source column to one destination column for a bulk copy. Either side can be identified
 * by name, by ordinal, or by both. Names are stored as given and read back as empty strings when
 * unset. Ordinals must not be negative, and each ordinal setter also copies the value into the
 * matching internal field.
 */
namespace Renvevio.DomainModels
{
    public sealed class BulkCopyColumnMapping
    {
        internal string _destinationColumnName; // destination table column name
        internal int _destinationColumnOrdinal; // destination table column ordinal
        internal string _sourceColumnName;      // source column name
        internal int _sourceColumnOrdinal;      // source column ordinal

        /// <summary>
        /// Internal copies of the ordinals, written by the ordinal setters together with the public
        /// values.
        /// </summary>
        internal int _internalDestinationColumnOrdinal;
        internal int _internalSourceColumnOrdinal;

        public BulkCopyColumnMapping()
        {
            // Only this constructor sets the internal source ordinal to -1. The other constructors
            // leave it at 0 unless SourceOrdinal is assigned.
            _internalSourceColumnOrdinal = -1;
        }

        // source and destination by columnname
        public BulkCopyColumnMapping(string sourceColumn, string destinationColumn)
        {
            SourceColumn = sourceColumn;
            DestinationColumn = destinationColumn;
        }

        // Source is identified by ordinal and destination column by name
        public BulkCopyColumnMapping(int sourceColumnOrdinal, string destinationColumn)
        {
            SourceOrdinal = sourceColumnOrdinal;
            DestinationColumn = destinationColumn;
        }

        // Source is specified by column name and destination column by ordinal
        public BulkCopyColumnMapping(string sourceColumn, int destinationOrdinal)
        {
            SourceColumn = sourceColumn;
            DestinationOrdinal = destinationOrdinal;
        }

        // source is identified by column ordinal and destination column ordinal
        public BulkCopyColumnMapping(int sourceColumnOrdinal, int destinationOrdinal)
        {
            SourceOrdinal = sourceColumnOrdinal;
            DestinationOrdinal = destinationOrdinal;
        }

        /// <summary>
        /// Sets both the name and the ordinal for each side. A negative ordinal throws from its
        /// setter, so the constructor produces no instance.
        /// </summary>
        public BulkCopyColumnMapping(int sourceColumnOrdinal, string sourceColumn
                                , int destinationOrdinal, string destinationColumn)
        {
            SourceOrdinal = sourceColumnOrdinal;
            SourceColumn = sourceColumn;
            DestinationOrdinal = destinationOrdinal;
            DestinationColumn = destinationColumn;
        }

        public string DestinationColumn
        {
            get
            {
                // A null name reads as an empty string, so through this property an unset name
                // looks the same as an empty one.
                return _destinationColumnName ?? string.Empty;
            }
            set
            {
                _destinationColumnName = value;
            }
        }

        public int DestinationOrdinal
        {
            get
            {
                return _destinationColumnOrdinal;
            }
            set
            {
                // Zero is accepted. For example, setting 3 stores 3 in both the public and the
                // internal destination ordinal, while -1 throws IndexOutOfRangeException and
                // leaves both fields unchanged.
                if (value >= 0)
                {
                    _internalDestinationColumnOrdinal = _destinationColumnOrdinal = value;
                }
                else
                {
                    throw new System.IndexOutOfRangeException();
                }
            }
        }

        public string SourceColumn
        {
            get
            {
                return _sourceColumnName ?? string.Empty;
            }
            set
            {
                _sourceColumnName = value;
            }
        }

        public int SourceOrdinal
        {
            get
            {
                return _sourceColumnOrdinal;
            }
            set
            {
                // Uses the same rule as DestinationOrdinal: values of 0 or more update both source
                // ordinal fields, and negative values throw.
                if (value >= 0)
                {
                    _internalSourceColumnOrdinal = _sourceColumnOrdinal = value;
                }
                else
                {
                    throw new System.IndexOutOfRangeException();
                }
            }
        }
    }
}
