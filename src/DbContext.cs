/*
 * Builds and runs SQL for entity classes through Dapper on one shared IDbConnection, reading the
 * table name and key column from attributes by reflection. Whenever the type derives from
 * AuditableBaseEntity, reads filter out rows with IsDeleted set, deletes only mark rows deleted,
 * and writes stamp who added or edited a row from the current user's claims. Methods that work on
 * an entity type first resolve _table and _primarykey into instance fields, then the private
 * generators build INSERT or UPDATE text from the type's properties, with literals for audit
 * columns and @name parameters bound from the entity for everything else. Single-entity saves pick
 * insert or update from whether the key is 0, and list saves first delete the rows the list no
 * longer holds. Paged queries grow caller SQL with filters, search clauses and a checked order,
 * then derive a count query and an OFFSET/FETCH page query from that one string, while two methods
 * fill DataTable or DataSet objects over their own SqlConnection.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Galvelin.CommonModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Galvelin.EntityFramework
{
    /// <summary>
    /// Per-call state lives in instance fields that each call overwrites (resolved table and key,
    /// cached claim values), so one instance serves one call at a time; every method that takes an
    /// entity type re-resolves its table before building SQL.
    /// </summary>
    public class DbContext : IDbContext
    {
        /// <summary>
        /// Runs every Dapper call; the two ADO methods read only its connection string and open
        /// their own connection, so they take no part in a transaction passed to the other methods.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        protected readonly IHttpContextAccessor _httpAccessor;
        /// <summary>
        /// Set together by GetTabelNameNPrimaryKey and read by the query generators and
        /// KeepListedRows, so they describe whichever type was resolved last and a method must
        /// resolve its own type before using them.
        /// </summary>
        private string _table;
        private string _primarykey;
        /// <summary>
        /// Both start null and are refreshed from claims just before use; a failed read leaves the
        /// earlier value in place instead of clearing it.
        /// </summary>
        private int? _currentUserId = null;
        private int? _currentClientId = null;
        private string _sqlDateFormat;

        public DbContext(IDbConnection dbConnection, IHttpContextAccessor httpAccessor, IConfiguration config)
        {
            this._dbConnection = dbConnection;
            this._httpAccessor = httpAccessor;
            // Every date this class writes into SQL uses this format; the fallback has no time
            // part, so stamps written with it record the day only.
            _sqlDateFormat = config["DateFormat:SQL"] ?? "MM-dd-yyyy";
        }
        public IDbConnection DbConnection => _dbConnection;
        #region All Private Functions

        /// <summary>
        /// The key is the first property carrying exactly PrimaryKeyAttribute, and a subclass of
        /// that attribute does not count. The table is T's class name unless a TableNameAttribute
        /// declared on T itself names another; one on a base class is not read because inherit is
        /// false.
        /// </summary>
        private void GetTabelNameNPrimaryKey<T>() where T : ViewEntity
        {
            var p = typeof(T).GetProperties().FirstOrDefault(p => p.GetCustomAttributes(false).Any(a => a.GetType() == typeof(PrimaryKeyAttribute)));
            // A type with no such property leaves p null, and this line throws
            // NullReferenceException before any SQL is built.
            _primarykey = p.Name;
            _table = typeof(T).Name;
            var data = typeof(T).GetCustomAttributes(typeof(TableNameAttribute), false);
            if (data.Count() > 0)
            {
                _table = (data.First() as TableNameAttribute).Name;
            }
        }
        /// <summary>
        /// Reads the UserID claim as an integer; a null HttpContext, a missing claim or a
        /// non-numeric value throws inside the try and is swallowed, leaving _currentUserId at its
        /// previous value (null on a fresh instance).
        /// </summary>
        private void GetCurrentUserID()
        {
            try
            {
                _currentUserId = Convert.ToInt32(_httpAccessor.HttpContext.User.Claims.FirstOrDefault(c => c.Type == "UserID").Value);
            }
            catch { }
        }
        /// <summary>
        /// Same pattern and failure rule as GetCurrentUserID, for the ClientID claim.
        /// </summary>
        private void GetCurrentClientID()
        {
            try
            {
                _currentClientId = Convert.ToInt32(_httpAccessor.HttpContext.User.Claims.FirstOrDefault(c => c.Type == "ClientID").Value);
            }
            catch { }
        }
        private static List<string> GenerateListOfProperties(IEnumerable<PropertyInfo> listOfProperties)
        {
            // Keeps every property except those whose DescriptionAttribute text is exactly
            // "ignore" (case-sensitive), in the order reflection returns them; these names become
            // both column names and parameter names.
            return (from prop in listOfProperties
                    let attributes = prop.GetCustomAttributes(typeof(DescriptionAttribute), false)
                    where attributes.Length == 0 || (attributes[0] as DescriptionAttribute)?.Description != "ignore"
                    select prop.Name).ToList();
        }
        // The values of an "in" search, sent as parameters: "1,3" or "'a','b'" gives each value without its quotes.
        private static string[] GetSearchValues(string searchString)
        {
            // A null search string gives null; Dapper expands an array bound to "in @SearchValues"
            // into one parameter per element, so each value stays out of the SQL text.
            return searchString?.Split(',').Select(v => v.Trim(' ', '\'')).ToArray();
        }
        // A posted column name or order ("Name", "p.[Order Date] desc, ID") goes into the SQL as it is, so nothing else may.
        private static string CheckColumnNames(string names)
        {
            // Null or empty passes through unchanged; otherwise each comma-separated item must be
            // word characters, dots or bracketed names, optionally followed by asc or desc, so
            // "Name desc, 1" passes while "Name;" or "Name--x" fails on the semicolon or hyphen.
            if (!string.IsNullOrEmpty(names) && !Regex.IsMatch(names, @"^\s*([\w.]|\[[^\]]*\])+(\s+(asc|desc))?\s*(,\s*([\w.]|\[[^\]]*\])+(\s+(asc|desc))?\s*)*$", RegexOptions.IgnoreCase))
            {
                throw new ArgumentException("Not a column name or order: " + names);
            }
            return names;
        }
        // A table without soft delete keeps the listed rows for the update that follows; an auditable one restores them there.
        private string KeepListedRows<T>(string where, IEnumerable<T> list) where T : BaseEntity
        {
            // Auditable types return the condition unchanged because their delete only sets
            // IsDeleted and the following update sets it back to 0; an empty list also leaves it
            // unchanged, so every row matching the condition is removed.
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)) || list.Count() == 0)
            {
                return where;
            }
            // Needs _primarykey already resolved for T; items not yet saved contribute a key of 0.
            var keys = string.Join(",", list.Select(l => Convert.ToInt32(l.GetType().GetProperty(_primarykey).GetValue(l))));
            // Example with key ID: where "OrderID=5" and items keyed 3, 8 and 0 give "(OrderID=5)
            // and ID not in (3,8,0)"; an empty where gives only the not in part.
            return (string.IsNullOrEmpty(where) ? "" : "(" + where + ") and ") + _primarykey + " not in (" + keys + ")";
        }
        private string GenerateInsertQuery<T>(bool isIdentityTable = true) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            var insertQuery = new StringBuilder($"INSERT INTO {_table} ");
            insertQuery.Append("(");
            var properties = GenerateListOfProperties(typeof(T).GetProperties());
            if (isIdentityTable)
            {
                // For identity tables the database assigns the key, so its column is left out;
                // Single throws if an "ignore" description already dropped the key property.
                properties.Remove(properties.Single(s => s == _primarykey));
            }
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                // A new auditable row gets no edit stamps; removing a name that is absent is a
                // no-op because List.Remove of null returns false.
                var editedBy = properties.SingleOrDefault(s => s == "EditedBy");
                properties.Remove(editedBy);
                var editedOn = properties.SingleOrDefault(s => s == "EditedOn");
                properties.Remove(editedOn);
            }
            properties.ForEach(prop =>
            {
                insertQuery.Append($"[{prop}],");
            });
            // Drops the trailing comma of the column list before the values part begins.
            insertQuery.Remove(insertQuery.Length - 1, 1).Append(") VALUES (");
            // Claims are re-read here so the literals below use the claims of the current
            // HttpContext.
            GetCurrentUserID();
            GetCurrentClientID();
            properties.ForEach(prop =>
            {
                switch (prop)
                {
                    case "AddedOn":
                        // UTC now goes in as a quoted literal in _sqlDateFormat rather than a
                        // parameter, so the database must be able to parse that format.
                        insertQuery.Append($"'{DateTime.UtcNow.ToString(_sqlDateFormat)}',");
                        break;
                    case "AddedBy":
                        // Without a user claim the value comes from the entity's own AddedBy
                        // through the parameter.
                        if (_currentUserId == null)
                        {
                            insertQuery.Append($"@{prop},");
                        }
                        else
                        {
                            insertQuery.Append($"{_currentUserId},");
                        }
                        break;
                    case "ClientID":
                        // A client claim of 0 or none falls back to the entity's own ClientID; any
                        // other claim value is written as a literal and overrides it.
                        if (_currentClientId == 0 || _currentClientId == null)
                        {
                            insertQuery.Append($"@{prop},");
                        }
                        else
                        {
                            insertQuery.Append($"{_currentClientId},");
                        }
                        break;
                    case "IsDeleted":
                        // New rows always start not deleted, whatever the entity holds.
                        insertQuery.Append("0,");
                        break;
                    default:
                        insertQuery.Append($"@{prop},");
                        break;
                }
            });
            insertQuery.Remove(insertQuery.Length - 1, 1).Append(")");
            return insertQuery.ToString();
        }
        /// <summary>
        /// Sets every mapped column except the key and matches the row by the key parameter. For
        /// auditable types the Added columns are never touched, and ClientID is kept out of SET
        /// unless the client claim is exactly 0.
        /// </summary>
        private string GenerateUpdateQuery<T>() where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            var updateQuery = new StringBuilder($"UPDATE {_table} SET ");
            var properties = GenerateListOfProperties(typeof(T).GetProperties());
            GetCurrentClientID();
            properties.Remove(properties.Single(s => s == _primarykey));
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                var addedBy = properties.SingleOrDefault(s => s == "AddedBy");
                if (addedBy != null)
                    properties.Remove(addedBy);
                var addedOn = properties.SingleOrDefault(s => s == "AddedOn");
                if (addedOn != null)
                    properties.Remove(addedOn);
                var clientId = properties.SingleOrDefault(s => s == "ClientID");
                if (clientId != null)
                {
                    // Lifted comparison: a null claim is also not equal to 0, so ClientID is
                    // removed both for a real client and for no claim at all; only a claim of 0
                    // lets the entity's ClientID be written.
                    if (_currentClientId != 0)
                    {
                        properties.Remove(clientId);
                    }
                }
            }
            GetCurrentUserID();
            properties.ForEach(prop =>
            {
                switch (prop)
                {
                    case "EditedOn":
                        // EditedOn comes from the clock, never from the entity.
                        updateQuery.Append($"EditedOn='{DateTime.UtcNow.ToString(_sqlDateFormat)}',");
                        break;
                    case "EditedBy":
                        // Without a user claim the entity's own EditedBy is bound instead.
                        if (_currentUserId == null)
                        {
                            updateQuery.Append($"EditedBy=@{prop},");
                        }
                        else
                        {
                            updateQuery.Append($"EditedBy={_currentUserId},");
                        }
                        break;
                    case "IsDeleted":
                        // Saving a row always clears its soft delete, which is what lets list
                        // saves revive rows their delete step just marked.
                        updateQuery.Append("IsDeleted=0,");
                        break;
                    default:
                        updateQuery.Append($"{prop}=@{prop},");
                        break;
                }
            });
            updateQuery.Remove(updateQuery.Length - 1, 1);
            // Example with key ID and user claim 7: UPDATE Item SET Name=@Name,EditedBy=7,...
            // WHERE ID=@ID, with @ID bound from the entity.
            updateQuery.Append(" WHERE " + _primarykey + "=@" + _primarykey);
            return updateQuery.ToString();
        }
        /// <summary>
        /// Same rules as GenerateUpdateQuery, except that a column whose value on t is null is left
        /// out of SET so the stored value stays; value-type properties are never null and are
        /// always written, and EditedOn, EditedBy and IsDeleted are written regardless.
        /// </summary>
        private string GenerateUpdateQueryExceptNullField<T>(T t) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            var updateQuery = new StringBuilder($"UPDATE {_table} SET ");
            var properties = GenerateListOfProperties(typeof(T).GetProperties());
            GetCurrentClientID();
            properties.Remove(properties.Single(s => s == _primarykey));
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                var addedBy = properties.SingleOrDefault(s => s == "AddedBy");
                if (addedBy != null)
                    properties.Remove(addedBy);
                var addedOn = properties.SingleOrDefault(s => s == "AddedOn");
                if (addedOn != null)
                    properties.Remove(addedOn);
                var clientId = properties.SingleOrDefault(s => s == "ClientID");
                if (clientId != null)
                {
                    if (_currentClientId != 0)
                    {
                        properties.Remove(clientId);
                    }
                }
            }
            GetCurrentUserID();
            properties.ForEach(prop =>
            {
                switch (prop)
                {
                    case "EditedOn":
                        updateQuery.Append($"EditedOn='{DateTime.UtcNow.ToString(_sqlDateFormat)}',");
                        break;
                    case "EditedBy":
                        if (_currentUserId == null)
                        {
                            updateQuery.Append($"EditedBy=@{prop},");
                        }
                        else
                        {
                            updateQuery.Append($"EditedBy={_currentUserId},");
                        }
                        break;
                    case "IsDeleted":
                        updateQuery.Append("IsDeleted=0,");
                        break;
                    default:
                        // Reads t itself, so the SQL built here fits only this one entity.
                        if (t.GetType().GetProperty(prop).GetValue(t) != null)
                        {
                            updateQuery.Append($"{prop}=@{prop},");
                        }
                        break;
                }
            });
            updateQuery.Remove(updateQuery.Length - 1, 1);
            updateQuery.Append(" WHERE " + _primarykey + "=@" + _primarykey);
            return updateQuery.ToString();
        }
        #region Queries
        /// <summary>
        /// Both queries come from the same text; a query without any "Order by " gets "Order by 1
        /// desc" (first column descending) because SQL Server requires ORDER BY for OFFSET/FETCH.
        /// </summary>
        private (string, string) GetPagingQueries(string query, int pageIndex, int pageSize)
        {
            // The match is case-insensitive and needs the trailing space; an Order by inside a
            // subquery also counts as found.
            if (query.IndexOf("Order by ", StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                query += " Order by 1 desc";
            }

            var countQuery = GetCountQuery(query);
            var pagingquery = GetPagingQuery(query, pageIndex, pageSize);

            return (countQuery, pagingquery);
        }
        private string GetCountQuery(string query)
        {
            var orderByIndex = query.IndexOf("Order by ", StringComparison.CurrentCultureIgnoreCase);
            // Cuts at the first "Order by " because SQL Server rejects ORDER BY in a derived table
            // without TOP or OFFSET. Example: "Select * From Orders Where 1=1 Order by ID" becomes
            // "Select Count(*) as Count From (Select * From Orders Where 1=1 ) as A".
            return "Select Count(*) as Count From (" + query.Substring(0, orderByIndex) + ") as A";
        }
        private string GetPagingQuery(string query, int pageIndex, int pageSize)
        {
            // pageIndex is 1-based: page 3 of size 20 gives OFFSET 40 ROWS FETCH NEXT 20 ROWS
            // ONLY, and page 0 gives a negative offset that SQL Server rejects.
            query += $" OFFSET {(pageIndex - 1) * pageSize} ROWS FETCH NEXT {pageSize} ROWS ONLY";
            return query;
        }
        #endregion
        #endregion

        #region Select Functions
        /// <summary>
        /// Returns null both for a missing id and, on auditable tables, for a row marked deleted;
        /// QuerySingleOrDefault throws if more than one row matches.
        /// </summary>
        public async Task<T> GetAsync<T>(int id, IDbTransaction transaction = null) where T : ViewEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                return await _dbConnection.QuerySingleOrDefaultAsync<T>($"SELECT * FROM {_table} WHERE {_primarykey}=@Id and ISNULL(IsDeleted,0)=0", new { Id = id }, transaction);
            }
            return await _dbConnection.QuerySingleOrDefaultAsync<T>($"SELECT * FROM {_table} WHERE {_primarykey}=@Id", new { Id = id }, transaction);
        }
        /// <summary>
        /// where is raw SQL placed after WHERE with values bound from param; the first row in
        /// server order is returned, or null when none match.
        /// </summary>
        public async Task<T> GetAsync<T>(string where, object param = null, IDbTransaction transaction = null) where T : ViewEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                return await _dbConnection.QueryFirstOrDefaultAsync<T>($"SELECT * FROM {_table} WHERE {where} and ISNULL(IsDeleted,0)=0", param, transaction);
            }
            return await _dbConnection.QueryFirstOrDefaultAsync<T>($"SELECT * FROM {_table} WHERE {where}", param, transaction);
        }
        /// <summary>
        /// Maps the first row to T1, which may be a scalar such as string when one column is
        /// selected; an empty where becomes " 1=1" so the IsDeleted clause still has a condition to
        /// join.
        /// </summary>
        public async Task<T1> GetFieldsAsync<T, T1>(string fields, string where = "", object param = null, IDbTransaction transaction = null) where T : ViewEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (string.IsNullOrEmpty(where))
            {
                where = " 1=1";
            }
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                return await _dbConnection.QueryFirstOrDefaultAsync<T1>($"SELECT {fields} FROM {_table} WHERE {where} and ISNULL(IsDeleted,0)=0", param, transaction);
            }
            return await _dbConnection.QueryFirstOrDefaultAsync<T1>($"SELECT {fields} FROM {_table} WHERE {where}", param, transaction);
        }
        /// <summary>
        /// Runs caller SQL as given; with T as int it reads a scalar, which is how the paging
        /// methods get their counts.
        /// </summary>
        public async Task<T> GetByQueryAsync<T>(string query, object param = null, IDbTransaction transaction = null)
        {
            return await _dbConnection.QueryFirstOrDefaultAsync<T>(query, param, transaction);
        }
        /// <summary>
        /// ISNULL treats a NULL IsDeleted as not deleted, so such rows are returned too.
        /// </summary>
        public async Task<List<T>> GetListAsync<T>(IDbTransaction transaction = null) where T : ViewEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                return (await _dbConnection.QueryAsync<T>($"SELECT * FROM {_table} Where ISNULL(IsDeleted,0)=0", null, transaction)).ToList();
            }
            return (await _dbConnection.QueryAsync<T>($"SELECT * FROM {_table}", null, transaction)).ToList();
        }
        public async Task<List<T>> GetListAsync<T>(string where, object param = null, IDbTransaction transaction = null) where T : ViewEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                return (await _dbConnection.QueryAsync<T>($"SELECT * FROM {_table} Where {where} and ISNULL(IsDeleted,0)=0", param, transaction)).ToList();
            }
            return (await _dbConnection.QueryAsync<T>($"SELECT * FROM {_table} WHERE {where}", param, transaction)).ToList();
        }
        /// <summary>
        /// No parameter object is passed, so where cannot use @ parameters. It is prefixed with
        /// Where and, for auditable types, joined to the IsDeleted check: "Active=1" gives "Where
        /// Active=1 and ISNULL(IsDeleted,0)=0".
        /// </summary>
        public async Task<List<T1>> GetListFieldsAsync<T, T1>(string fields, string where = "", IDbTransaction transaction = null) where T : ViewEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                if (string.IsNullOrEmpty(where))
                {
                    where = "Where ";
                }
                else
                {
                    where = "Where " + where + " and ";
                }
                return (await _dbConnection.QueryAsync<T1>($"SELECT {fields} FROM {_table} {where} ISNULL(IsDeleted,0)=0", null, transaction)).ToList();
            }
            else
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where = "Where " + where;
                }
                return (await _dbConnection.QueryAsync<T1>($"SELECT {fields} FROM {_table} {where}", null, transaction)).ToList();
            }
        }
        public async Task<List<TEntity>> GetListByQueryAsync<TEntity>(string query, object param = null, IDbTransaction transaction = null)
        {
            return (await _dbConnection.QueryAsync<TEntity>(query, param, transaction)).ToList();
        }
        /// <summary>
        /// Returns the key aliased ID and valueFieldName aliased Value for each row; where follows
        /// the same rules as GetListFieldsAsync.
        /// </summary>
        public async Task<List<IdnValuePair>> GetListOfIdValuePairAsync<T>(string valueFieldName, string where = "", IDbTransaction transaction = null) where T : ViewEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                if (string.IsNullOrEmpty(where))
                {
                    where = "Where ";
                }
                else
                {
                    where = "Where " + where + " and ";
                }
                return (await _dbConnection.QueryAsync<IdnValuePair>($"SELECT {_primarykey} as ID,{valueFieldName} as Value FROM {_table} {where} ISNULL(IsDeleted,0)=0", null, transaction)).ToList();
            }
            else
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where = "Where " + where;
                }
                return (await _dbConnection.QueryAsync<IdnValuePair>($"SELECT {_primarykey} as ID,{valueFieldName} as Value FROM {_table} {where}", null, transaction)).ToList();
            }
        }
        /// <summary>
        /// Adds a third column aliased ParentID from parentFieldName to the ID and Value pair.
        /// </summary>
        public async Task<List<IdnValueParentPair>> GetListOfIdValueParentPairAsync<T>(string valueFieldName, string parentFieldName, string where = "", IDbTransaction transaction = null) where T : ViewEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                if (string.IsNullOrEmpty(where))
                {
                    where = "Where ";
                }
                else
                {
                    where = "Where " + where + " and ";
                }
                return (await _dbConnection.QueryAsync<IdnValueParentPair>($"SELECT {_primarykey} as ID,{valueFieldName} as Value,{parentFieldName} as ParentID FROM {_table} {where} ISNULL(IsDeleted,0)=0", null, transaction)).ToList();
            }
            else
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where = "Where " + where;
                }
                return (await _dbConnection.QueryAsync<IdnValueParentPair>($"SELECT {_primarykey} as ID,{valueFieldName} as Value,{parentFieldName} as ParentID FROM {_table} {where}", null, transaction)).ToList();
            }
        }
        #endregion

        #region Save Functions
        /// <summary>
        /// A key of 0 marks the entity as new and inserts it, otherwise its row is updated by key;
        /// Convert.ToInt32 of a null key also gives 0. The generated identity is not written back
        /// to t, whereas SaveMasterAsync returns it.
        /// </summary>
        public async Task SaveAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (Convert.ToInt32(t.GetType().GetProperty(_primarykey).GetValue(t)) == 0)
            {
                var query = GenerateInsertQuery<T>();
                await _dbConnection.ExecuteAsync(query, t, transaction);
            }
            else
            {

                var query = GenerateUpdateQuery<T>();
                await _dbConnection.ExecuteAsync(query, t, transaction);
            }
        }
        /// <summary>
        /// Inserts exactly as SaveAsync does; updates skip properties that are null on t.
        /// </summary>
        public async Task SaveExceptNullFieldAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (Convert.ToInt32(t.GetType().GetProperty(_primarykey).GetValue(t)) == 0)
            {
                var query = GenerateInsertQuery<T>();
                await _dbConnection.ExecuteAsync(query, t, transaction);
            }
            else
            {
                var query = GenerateUpdateQueryExceptNullField<T>(t);
                await _dbConnection.ExecuteAsync(query, t, transaction);
            }
        }

        /// <summary>
        /// Returns the row's key: after an insert, SCOPE_IDENTITY in the same batch yields the
        /// identity that INSERT created; after an update, the key the entity already had.
        /// </summary>
        public async Task<int> SaveMasterAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity
        {
            int masterID;
            GetTabelNameNPrimaryKey<T>();
            masterID = Convert.ToInt32(t.GetType().GetProperty(_primarykey).GetValue(t));
            if (masterID == 0)
            {
                var query = GenerateInsertQuery<T>();
                query += " SELECT CAST(SCOPE_IDENTITY() as int)";
                masterID = await _dbConnection.ExecuteScalarAsync<int>(query, t, transaction);
            }
            else
            {
                var query = GenerateUpdateQuery<T>();
                await _dbConnection.ExecuteAsync(query, t, transaction);
            }
            return masterID;
        }
        public async Task<int> SaveMasterExceptNullFieldAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity
        {
            int masterID;
            GetTabelNameNPrimaryKey<T>();
            masterID = Convert.ToInt32(t.GetType().GetProperty(_primarykey).GetValue(t));
            if (masterID == 0)
            {
                var query = GenerateInsertQuery<T>();
                query += " SELECT CAST(SCOPE_IDENTITY() as int)";
                masterID = await _dbConnection.ExecuteScalarAsync<int>(query, t, transaction);
            }
            else
            {
                var query = GenerateUpdateQueryExceptNullField<T>(t);
                await _dbConnection.ExecuteAsync(query, t, transaction);
            }
            return masterID;
        }
        /// <summary>
        /// Removes or soft deletes the parent's rows missing from the list, writes parentID into
        /// every item, then updates and inserts, returning the rows affected by those two steps.
        /// The list is enumerated several times, so it must be a materialized collection; a lazy
        /// projection would build new items and lose the parentID set here.
        /// </summary>
        public async Task<int> SaveSubItemListAsync<T>(IEnumerable<T> list, string parentFieldName, int parentID, IDbTransaction transaction = null, bool needToDelete = true) where T : BaseEntity
        {

            GetTabelNameNPrimaryKey<T>();
            if (needToDelete)
            {
                // Runs after the table is resolved because KeepListedRows reads _primarykey before
                // DeleteAsync resolves it again; parentFieldName OrderID with parentID 5 gives
                // "(OrderID=5) and ID not in (...)".
                await DeleteAsync<T>(KeepListedRows($"{parentFieldName}={parentID}", list), transaction);
            }
            foreach (var i in list)
            {
                // The parent property must accept a boxed int.
                i.GetType().GetProperty(parentFieldName).SetValue(i, parentID);
            }
            int result = 0;
            string query = "";

            if (list.Count() > 0)
            {
                query = GenerateUpdateQuery<T>();
                // Dapper runs the command once for each element of an enumerable parameter and
                // returns the total rows affected.
                result += await _dbConnection.ExecuteAsync(query, list.Where(l => l.GetType().GetProperty(_primarykey).GetValue(l) != null || Convert.ToInt32(l.GetType().GetProperty(_primarykey).GetValue(l)) != 0), transaction);
            }
            query = GenerateInsertQuery<T>();
            result += await _dbConnection.ExecuteAsync(query, list.Where(l => l.GetType().GetProperty(_primarykey).GetValue(l) == null || Convert.ToInt32(l.GetType().GetProperty(_primarykey).GetValue(l)) == 0), transaction);
            return result;
        }
        /// <summary>
        /// Same flow as SaveSubItemListAsync without the parent step; whereCondition scopes the
        /// delete. On a non-auditable table an empty whereCondition deletes every row not in the
        /// list, and with an empty list as well, every row.
        /// </summary>
        public async Task SaveListAsync<T>(IEnumerable<T> list, string whereCondition = "", IDbTransaction transaction = null, bool needToDelete = true) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            string query = "";
            if (needToDelete)
            {
                await DeleteAsync<T>(KeepListedRows(whereCondition, list), transaction);
            }

            if (list.Count() > 0)
            {
                query = GenerateUpdateQuery<T>();
                await _dbConnection.ExecuteAsync(query, list.Where(l => l.GetType().GetProperty(_primarykey).GetValue(l) != null || Convert.ToInt32(l.GetType().GetProperty(_primarykey).GetValue(l)) != 0), transaction);
            }
            query = GenerateInsertQuery<T>();
            await _dbConnection.ExecuteAsync(query, list.Where(l => l.GetType().GetProperty(_primarykey).GetValue(l) == null || Convert.ToInt32(l.GetType().GetProperty(_primarykey).GetValue(l)) == 0), transaction);
        }
        public async Task UpdateAsync<T>(string fields, string where, object param = null, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            string query;
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                GetCurrentUserID();
                query = $@"Update {_table} Set {fields},EditedBy={_currentUserId?.ToString() ?? "null"},EditedOn='{DateTime.UtcNow.ToString(_sqlDateFormat)}' 
                            Where {where}";
            }
            else
            {
                query = $"Update {_table} Set {fields} Where {where}";
            }
            await _dbConnection.ExecuteAsync(query, param, transaction);
        }
        /// <summary>
        /// Auditable types are soft deleted with edit stamps and others removed; the result is 1
        /// whatever the row count.
        /// </summary>
        public async Task<int> DeleteAsync<T>(int id, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                GetCurrentUserID();
                await _dbConnection.ExecuteAsync($"Update {_table} Set IsDeleted=1,EditedBy=@EditedBy,EditedOn=@EditedOn WHERE {_primarykey}=@Id", new { Id = id, EditedBy = _currentUserId, EditedOn = DateTime.UtcNow.ToString(_sqlDateFormat) }, transaction);
            }
            else
            {
                await _dbConnection.ExecuteAsync($"Delete From {_table} WHERE {_primarykey}=@Id", new { Id = id }, transaction);
            }
            return 1;
        }
        /// <summary>
        /// where cannot use @ parameters because none are passed for it. The soft delete touches
        /// only rows not already deleted, so their earlier stamps survive; an empty where on a
        /// non-auditable table deletes every row.
        /// </summary>
        public async Task DeleteAsync<T>(string where, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where += " and ";
                }
                GetCurrentUserID();
                await _dbConnection.ExecuteAsync($"Update {_table} Set IsDeleted=1,EditedBy=@EditedBy,EditedOn=@EditedOn WHERE {where} Isnull(IsDeleted,0)=0", new { EditedBy = _currentUserId, EditedOn = DateTime.UtcNow.ToString(_sqlDateFormat) }, transaction);
            }
            else
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where = " Where " + where;
                }
                await _dbConnection.ExecuteAsync($"Delete From {_table} " + where, null, transaction);
            }
        }
        /// <summary>
        /// Deletes or soft deletes every child row of parentID; parentFieldName goes into the SQL
        /// as text.
        /// </summary>
        public async Task DeleteSubItemsAsync<T>(string parentFieldName, int parentID, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            if (typeof(T).IsSubclassOf(typeof(AuditableBaseEntity)))
            {
                GetCurrentUserID();
                await _dbConnection.ExecuteAsync($"Update {_table} Set IsDeleted=1,EditedBy=@EditedBy,EditedOn=@EditedOn WHERE {parentFieldName}=@ParentID and Isnull(IsDeleted,0)=0", new { ParentID = parentID, EditedBy = _currentUserId, EditedOn = DateTime.UtcNow.ToString(_sqlDateFormat) }, transaction);
            }
            else
            {
                await _dbConnection.ExecuteAsync($"Delete From {_table} WHERE {parentFieldName}=@ParentID", new { ParentID = parentID }, transaction);
            }
        }
        /// <summary>
        /// Keeps the key column in the INSERT so the caller's key value is stored; an identity key
        /// column needs IdentityInsertAsync instead.
        /// </summary>
        public async Task NonIdentityInsertAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity
        {
            var query = GenerateInsertQuery<T>(false);
            await _dbConnection.ExecuteAsync(query, t, transaction);
        }
        public async Task NonIdentityInsertRangeAsync<T>(IEnumerable<T> list, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            var query = GenerateInsertQuery<T>(false);
            await _dbConnection.ExecuteAsync(query, list, transaction);
        }
        public async Task IdentityInsertRangeAsync<T>(IEnumerable<T> list, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            // IDENTITY_INSERT is switched on and off in the same batch, and Dapper repeats the
            // whole batch for each element; SQL Server allows it on only one table per session at
            // a time.
            var query = "SET IDENTITY_INSERT " + _table + " ON ";
            query += GenerateInsertQuery<T>(false);
            query += " SET IDENTITY_INSERT " + _table + " OFF";
            await _dbConnection.ExecuteAsync(query, list, transaction);
        }
        public async Task IdentityInsertAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity
        {
            GetTabelNameNPrimaryKey<T>();
            var query = "SET IDENTITY_INSERT " + _table + " ON ";
            query += GenerateInsertQuery<T>(false);
            query += " SET IDENTITY_INSERT " + _table + " OFF";
            await _dbConnection.ExecuteAsync(query, t, transaction);
        }
        /// <summary>
        /// Runs caller SQL and returns Dapper's count of affected rows.
        /// </summary>
        public async Task<int> ExecuteAsync(string query, object param = null, IDbTransaction transaction = null)
        {
            return await _dbConnection.ExecuteAsync(query, param, transaction);
        }
        #endregion

        #region collections for pagination
        /// <summary>
        /// Appends to model.Query in place, so the same model must not be passed twice; the search
        /// clause is added only when both SearchString and SearchColumnName are set.
        /// </summary>
        [Obsolete("This method is obsolete. Use GetPagedList<PagedListQueryModel> instead.", false)]
        public async Task<PagedList<T>> GetPagedList<T>(PagedListSearchPostModel model)
        {
            if (string.IsNullOrEmpty(model.WhereCondition))
            {
                model.WhereCondition = " 1=1";
            }
            model.Query += " Where " + model.WhereCondition;
            if (!string.IsNullOrEmpty(model.SearchString) && !string.IsNullOrEmpty(model.SearchColumnName))
            {
                CheckColumnNames(model.SearchColumnName);
                switch (model.SearchOperator)
                {
                    case "=":
                        model.Query += " and " + model.SearchColumnName + " = @SearchString";
                        break;
                    case "in":
                        model.Query += " and " + model.SearchColumnName + " in @SearchValues";
                        break;
                    default:
                        // The search text stays a parameter inside the LIKE pattern, but % and _
                        // in it still act as wildcards.
                        model.Query += " and " + model.SearchColumnName + " like '%' + @SearchString + '%'";
                        break;
                }
            }
            model.Query += " Order by " + CheckColumnNames(model.OrderByFieldName);
            (string countQuery, string pagingQuery) queries = GetPagingQueries(model.Query, model.PageIndex, model.PageSize);
            // One parameter object serves both queries; SearchValues is the split form used only
            // by the in operator.
            var searchParam = new { SearchString = model.SearchString, SearchValues = GetSearchValues(model.SearchString) };
            // The count covers the whole filtered set before paging; neither query runs in a
            // transaction.
            var count = await GetByQueryAsync<int>(queries.countQuery, searchParam);
            return new PagedList<T>(await GetListByQueryAsync<T>(queries.pagingQuery, searchParam), count, model.PageIndex, model.PageSize);
        }
        /// <summary>
        /// All search fields are ANDed, so a row must match the search string in every listed
        /// field.
        /// </summary>
        [Obsolete("This method is obsolete. Use GetPagedList<PagedListQueryModel> instead.", false)]
        public async Task<PagedList<T>> GetPagedList<T>(PagedListSearchPostModel model, List<SearchField> SearchFields)
        {
            if (string.IsNullOrEmpty(model.WhereCondition))
            {
                model.WhereCondition = " 1=1";
            }
            model.Query += " Where " + model.WhereCondition;
            if (!string.IsNullOrEmpty(model.SearchString))
            {
                foreach (var searchField in SearchFields)
                {
                    switch (searchField.SearchOperator)
                    {
                        case "=":
                            model.Query += " and " + searchField.FieldName + " = @SearchString";
                            break;
                        case "in":
                            model.Query += " and " + searchField.FieldName + " in @SearchValues";
                            break;
                        default:
                            model.Query += " and " + searchField.FieldName + " like '%' + @SearchString + '%'";
                            break;
                    }
                }
            }
            model.Query += " Order by " + CheckColumnNames(model.OrderByFieldName);
            (string countQuery, string pagingQuery) queries = GetPagingQueries(model.Query, model.PageIndex, model.PageSize);
            var searchParam = new { SearchString = model.SearchString, SearchValues = GetSearchValues(model.SearchString) };
            var count = await GetByQueryAsync<int>(queries.countQuery, searchParam);
            return new PagedList<T>(await GetListByQueryAsync<T>(queries.pagingQuery, searchParam), count, model.PageIndex, model.PageSize);
        }
        [Obsolete("This method is obsolete. Use GetPagedList<PagedListQueryModel> instead.", false)]
        public async Task<PagedList<T>> GetPagedList<T>(PagedListSearchPostModel model, List<string> SearchFields)
        {
            if (string.IsNullOrEmpty(model.WhereCondition))
            {
                model.WhereCondition = " 1=1";
            }
            model.Query += " Where " + model.WhereCondition;
            if (!string.IsNullOrEmpty(model.SearchString))
            {
                foreach (var filedName in SearchFields)
                {
                    // Each field must contain the search string; there is no equals or in form
                    // here, so only SearchString is bound.
                    model.Query += " and " + filedName + " like '%' + @SearchString + '%'";
                }
            }
            model.Query += " Order by " + CheckColumnNames(model.OrderByFieldName);
            (string countQuery, string pagingQuery) queries = GetPagingQueries(model.Query, model.PageIndex, model.PageSize);
            var searchParam = new { SearchString = model.SearchString };
            var count = await GetByQueryAsync<int>(queries.countQuery, searchParam);
            return new PagedList<T>(await GetListByQueryAsync<T>(queries.pagingQuery, searchParam), count, model.PageIndex, model.PageSize);
        }
        /// <summary>
        /// Appends to model.Select in place; the equals, like and in conditions on the listed
        /// columns are all ANDed, and the caller's param values are merged with SearchString and
        /// SearchValues into one DynamicParameters used for both count and page.
        /// </summary>
        public async Task<PagedList<T>> GetPagedList<T>(PagedListQueryModel model, object param = null)
        {
            if (string.IsNullOrEmpty(model.WhereCondition))
            {
                model.WhereCondition = " 1=1";
            }
            model.Select += " Where " + model.WhereCondition;
            if (!string.IsNullOrEmpty(model.SearchString))
            {
                if (model.SearchEqualsColumnNames != null)
                {
                    foreach (var searchcolumn in model.SearchEqualsColumnNames)
                    {
                        model.Select += " and " + searchcolumn + " = @SearchString";
                    }
                }
                if (model.SearchLikeColumnNames != null)
                {
                    foreach (var searchcolumn in model.SearchLikeColumnNames)
                    {
                        model.Select += " and " + searchcolumn + " like '%' + @SearchString + '%'";
                    }
                }
                if (model.SearchInColumnNames != null)
                {
                    foreach (var searchcolumn in model.SearchInColumnNames)
                    {
                        model.Select += " and " + searchcolumn + " in @SearchValues";
                    }
                }
            }
            model.Select += " Order by " + CheckColumnNames(model.OrderByFieldName);
            (string countQuery, string pagingQuery) queries = GetPagingQueries(model.Select, model.PageIndex, model.PageSize);
            var parameters = new DynamicParameters(param);
            parameters.Add("SearchString", model.SearchString);
            parameters.Add("SearchValues", GetSearchValues(model.SearchString));
            var count = await GetByQueryAsync<int>(queries.countQuery, parameters);
            return new PagedList<T>(await GetListByQueryAsync<T>(queries.pagingQuery, parameters), count, model.PageIndex, model.PageSize);
        }
        #endregion
        /// <summary>
        /// Unpaged search with the same clause building as the first GetPagedList and "1 desc"
        /// (first column descending) as the default order; it runs without a transaction.
        /// </summary>
        public async Task<List<T>> GetSearchList<T>(SearchPostModel model)
        {
            if (string.IsNullOrEmpty(model.WhereCondition))
            {
                model.WhereCondition = " 1=1";
            }
            model.Query += " Where " + model.WhereCondition;
            if (!string.IsNullOrEmpty(model.SearchString))
            {
                CheckColumnNames(model.SearchColumnName);
                switch (model.SearchOperator)
                {
                    case "=":
                        model.Query += " and " + model.SearchColumnName + " = @SearchString";
                        break;
                    case "in":
                        model.Query += " and " + model.SearchColumnName + " in @SearchValues";
                        break;
                    default:
                        model.Query += " and " + model.SearchColumnName + " like '%' + @SearchString + '%'";
                        break;
                }
            }
            if (string.IsNullOrEmpty(model.OrderByFieldName))
            {
                model.OrderByFieldName = "1 desc";
            }
            model.Query += " Order by " + CheckColumnNames(model.OrderByFieldName);
            return (await _dbConnection.QueryAsync<T>(model.Query, new { SearchString = model.SearchString, SearchValues = GetSearchValues(model.SearchString) })).ToList();
        }
        public DataTable GetDataTableFromADO(string query)
        {
            // A separate SqlConnection built from the shared connection's string sees no
            // uncommitted work of a transaction on the shared one.
            SqlConnection cnn = new SqlConnection(_dbConnection.ConnectionString);
            SqlCommand cmd = new SqlCommand(query, cnn);
            SqlDataAdapter adp = new SqlDataAdapter();
            DataTable dt = new DataTable();
            try
            {
                cnn.Open();
                // CommandTimeout is in seconds, so 10000 allows close to three hours.
                cmd.CommandTimeout = 10000;
                cmd.CommandType = CommandType.Text;
                adp.SelectCommand = cmd;
                adp.Fill(dt);
            }
            catch
            {
                throw;
            }
            finally
            {
                // The catch only rethrows; the finally closes the connection whether Fill succeeds
                // or throws.
                cnn.Close();
            }
            return dt;
        }

        /// <summary>
        /// Loads each result set of the query into its own DataTable, in order.
        /// </summary>
        public DataSet GetDataSetFromADO(string query)
        {
            SqlConnection cnn = new SqlConnection(_dbConnection.ConnectionString);
            SqlCommand cm = new SqlCommand(query, cnn);
            DataSet ds = new DataSet();
            try
            {
                cnn.Open();
                cm.CommandTimeout = 10000;
                cm.CommandType = CommandType.Text;
                SqlDataReader dr = cm.ExecuteReader();
                // When the first result set has no rows, nothing is loaded, including any later
                // result sets.
                if (dr.HasRows)
                {
                    do
                    {
                        DataTable dt = new DataTable();
                        // DataTable.Load moves the reader on to the next result set after
                        // finishing one and closes it after the last, which is what ends this
                        // loop.
                        dt.Load(dr);
                        ds.Tables.Add(dt);
                    } while (!dr.IsClosed);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                cnn.Close();
            }
            return ds;
        }
    }
}
