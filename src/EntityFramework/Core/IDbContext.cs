/*
 * Declares the data-access contract that callers use to read, save, update, delete and page
 * entities, mostly through Task-returning methods. Read methods constrain their type argument to
 * ViewEntity, while save, insert, update and delete methods constrain it to BaseEntity. Most
 * methods end with an optional IDbTransaction that defaults to null, so several calls can share
 * one transaction when the caller passes the same object to each.
 */
using Galvelin.CommonModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Galvelin.EntityFramework
{
    public interface IDbContext
    {
        Task<T> GetAsync<T>(int id, IDbTransaction transaction = null) where T : ViewEntity;
        Task<T> GetAsync<T>(string where, object param = null, IDbTransaction transaction = null) where T : ViewEntity;
        /// <summary>
        /// T picks the entity type and must be a ViewEntity, while T1 is the unconstrained result
        /// type; both type arguments must be given explicitly because neither can be inferred from
        /// the string arguments.
        /// </summary>
        Task<T1> GetFieldsAsync<T, T1>(string fields, string where = "", object param = null, IDbTransaction transaction = null) where T : ViewEntity;
        Task<T> GetByQueryAsync<T>(string query, object param = null, IDbTransaction transaction = null);
        Task<List<T>> GetListAsync<T>(IDbTransaction transaction = null) where T : ViewEntity;
        Task<List<T>> GetListAsync<T>(string where, object param = null, IDbTransaction transaction = null) where T : ViewEntity;
        /// <summary>
        /// Unlike GetFieldsAsync, this overload has no param object, so the where text is the only
        /// filter input.
        /// </summary>
        Task<List<T1>> GetListFieldsAsync<T, T1>(string fields, string where = "", IDbTransaction transaction = null) where T : ViewEntity;
        Task<List<TEntity>> GetListByQueryAsync<TEntity>(string query, object param = null, IDbTransaction transaction = null);
        Task<List<IdnValuePair>> GetListOfIdValuePairAsync<T>(string valueFieldName, string where = "", IDbTransaction transaction = null) where T : ViewEntity;
        Task<List<IdnValueParentPair>> GetListOfIdValueParentPairAsync<T>(string valueFieldName, string parentFieldName, string where = "", IDbTransaction transaction = null) where T : ViewEntity;
        Task SaveAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity;
        Task SaveExceptNullFieldAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity;
        Task<int> SaveMasterAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity;
        Task<int> SaveMasterExceptNullFieldAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity;
        /// <summary>
        /// Because transaction sits before needToDelete, a caller who wants needToDelete false must
        /// pass a transaction or null first, or use a named argument.
        /// </summary>
        Task<int> SaveSubItemListAsync<T>(IEnumerable<T> list, string parentFieldName, int parentID, IDbTransaction transaction = null, bool needToDelete = true) where T : BaseEntity;
        Task SaveListAsync<T>(IEnumerable<T> list, string whereCondition = "", IDbTransaction transaction = null, bool needToDelete = true) where T : BaseEntity;
        Task UpdateAsync<T>(string fields, string where, object param = null, IDbTransaction transaction = null) where T : BaseEntity;
        /// <summary>
        /// A string literal as the argument binds to the where overload below, not to this one,
        /// since int and string cannot convert to each other.
        /// </summary>
        Task<int> DeleteAsync<T>(int id, IDbTransaction transaction = null) where T : BaseEntity;
        Task DeleteAsync<T>(string where, IDbTransaction transaction = null) where T : BaseEntity;
        Task DeleteSubItemsAsync<T>(string parentFieldName, int parentID, IDbTransaction transaction = null) where T : BaseEntity;
        Task NonIdentityInsertAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity;
        Task NonIdentityInsertRangeAsync<T>(IEnumerable<T> list, IDbTransaction transaction = null) where T : BaseEntity;
        Task IdentityInsertRangeAsync<T>(IEnumerable<T> list, IDbTransaction transaction = null) where T : BaseEntity;
        Task IdentityInsertAsync<T>(T t, IDbTransaction transaction = null) where T : BaseEntity;
        Task<int> ExecuteAsync(string query, object param = null, IDbTransaction transaction = null);
        /// <summary>
        /// The paging and search methods here take no transaction argument.
        /// </summary>
        Task<PagedList<T>> GetPagedList<T>(PagedListQueryModel model, object param = null);
        
        /// <summary>
        /// Calls to this and the next two overloads raise a compiler warning carrying the given
        /// message.
        /// </summary>
        [Obsolete("This method is obsolete. Use GetPagedList<PagedListQueryModel> instead.")]
        Task<PagedList<T>> GetPagedList<T>(PagedListSearchPostModel model);

        [Obsolete("This method is obsolete. Use GetPagedList<PagedListQueryModel> instead.")]
        Task<PagedList<T>> GetPagedList<T>(PagedListSearchPostModel model, List<SearchField> SearchFields);

        [Obsolete("This method is obsolete. Use GetPagedList<PagedListQueryModel> instead.")]
        Task<PagedList<T>> GetPagedList<T>(PagedListSearchPostModel model, List<string> SearchFields);

        Task<List<T>> GetSearchList<T>(SearchPostModel model);
        /// <summary>
        /// Both ADO methods are synchronous and accept only a query string, with no parameter
        /// object or transaction.
        /// </summary>
        DataTable GetDataTableFromADO(string query);
        DataSet GetDataSetFromADO(string query);
    }
}
