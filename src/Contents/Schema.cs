/*
 * Describes one repository table: its name (kept in UUID), its user columns, a version and display
 * options. Two schemas are equal when their repository names match and their names match ignoring
 * case, and ==, Equals and GetHashCode all follow that rule. AllColumns puts the fixed
 * SystemColumns ahead of the user columns sorted by Order. Both the column indexer and table
 * creation read columns through it.
 */
using Elvavex.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvavex.Contents
{
    public class Schema : RepositoryPersistableBase
    {
        public List<Column> Columns { get; set; } = new List<Column>();
        public Schema() { }
        public Schema(Repository repository, string name) : this(repository, name, null) { }
        /// <summary>
        /// RepositoryName stays unset for a null repository. Given columns are appended to the
        /// initialized list, so a null sequence leaves it empty.
        /// </summary>
        public Schema(Repository repository, string name, IEnumerable<Column> columns)
        {
            if (repository != null) RepositoryName = repository.Name;
            Name = name;
            if (columns != null)
                Columns.AddRange(columns);
        }

        #region Attributes
        [System.Text.Json.Serialization.JsonIgnore]
        public string Name { get => UUID; set => UUID = value; }
        public bool IsTreeStyle { get; set; }

        /// <summary>
        /// The integer part is the major (system) version and the fractional digits are the minor
        /// one, e.g. 2.3 is major 2, minor 3.
        /// </summary>
        public decimal Version { get; set; }

        public string SummarizeFormat { get; set; }
        #endregion


        #region operators
        public static bool operator == (Schema obj1, Schema obj2)
        {
            // object.Equals settles the both-null and same-reference cases first, so the instance
            // Equals is only reached with two non-null schemas.
            if (object.Equals(obj1, obj2))
                return true;
            if (object.Equals(obj1, null) || object.Equals(obj2, null))
                return false;
            return obj1.Equals(obj2);
        }
        public static bool operator != (Schema obj1, Schema obj2)
        {
            return !(obj1 == obj2);
        }
        public override bool Equals(object obj)
        {
            if (!(obj is Schema))
                return false;
            if (obj != null)
            {
                Schema entity = (Schema)obj;
                if (this.RepositoryName == entity.RepositoryName &&
					String.Compare(this.Name, entity.Name, true) == 0)
                    return true;
            }
            // Otherwise falls back to the base equality, which compares references.
            return base.Equals(obj);
        }
        /// <summary>
        /// Hashes the same members that Equals compares, so equal schemas hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(RepositoryName, StringComparer.CurrentCultureIgnoreCase.GetHashCode(Name ?? ""));
        }

        public override string ToString()
        {
            return this.Name;
        }
        #endregion

        /// <summary>
        /// Returns a column by name. Ignore case comparison used.
        /// </summary>
        /// <param name="columnName">Column name</param>
        /// <returns>Returns column or null</returns>
        public Column this[string columnName]
        {
            get
			{
                // Searches system columns first, so a user column that shares a system column's
                // name is never returned.
                return AllColumns.Where(it => String.Compare(it.Name, columnName, true) == 0).FirstOrDefault();
			}
        }


        public Schema DeepClone()
        {
            // MemberwiseClone copies every field. Only Columns is replaced, by a new list of
            // cloned columns, so the copy can change its columns without touching this schema.
            Schema res = (Schema)this.MemberwiseClone();
            if (this.Columns != null)
            {
                res.Columns = new List<Column>();
                foreach (Column col in this.Columns)
                    res.Columns.Add(col.DeepClone());
            }
            return res;
        }

		[System.Text.Json.Serialization.JsonIgnore]
		public IEnumerable<Column> AllColumns
		{
			get
			{
				if (Columns == null)
					return SystemColumns;
				return SystemColumns.Concat(this.Columns.OrderBy(o => o.Order)).Distinct();
			}
		}

		public static Column[] SystemColumns = new Column[]
        {
            Column.UUID, Column.Repository, Column.SchemaName, Column.FolderName,
            Column.UserId, Column.UtcCreationDate, Column.UtcLastModificationDate, Column.Published,
            Column.UserKey, Column.Sequence, Column.ParentFolder, Column.ParentUUID,
            Column.OriginalFolder, Column.OriginalRepository, Column.IsLocalized
        };

    }
}
