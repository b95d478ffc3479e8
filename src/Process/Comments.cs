/*
 * Stores and reads chart comments keyed by chart id and a hash of the active filter set.
 * SortWhereList normalizes filters by sorting each value list and then the entries, and
 * getHashFromWhere hashes the normalized and deduplicated set. As a result, filters given in any
 * order map to the same comments. getComment loads top-level comments for that hash and builds the
 * reply tree recursively.
 */
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace BLL.Process
{
	/// <summary>
	/// Phone and email of one alert recipient, used by AlertInfo's contact list.
	/// </summary>
	public class Contact
	{
		public string phone { get; set; }
		public string email { get; set; }
	}

	public class CommentUtils
    {
		public class CommentInfo
		{
			public CommentInfo(tbl_Comments m)
			{
				// Milliseconds since the Unix epoch in UTC; an edit at 1970-01-01 00:00:01 UTC
				// gives 1000.
				this.time = m.EditedDate.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
				this.comment = m.Comment;
				this.id = m.Id;
				this.userId = m.security_Users1?.Id ?? 0;
				// With no linked user, userId is 0 and username is a single space, since null
				// parts concatenate as empty.
				this.username = m.security_Users1?.FirstName + " " + m.security_Users1?.LastName;
				this.parentId = m.ParentId;
				this.label = m.Label;
				this.measure = m.Measure;
				this.value = m.Value;
				this.chartVersion = m.ChartVersion ?? 0;
				this.datasourceVersion = m.DatasourceVersion ?? 0;
			}

			public List<CommentInfo> childs { get; set; }
			public double time { get; set; }
			public string label { get; set; }
			public string measure { get; set; }
			public double? value { get; set; }
			public string comment { get; set; }
			public string username { get; set; }
			public int userId { get; set; }
			public int id { get; set; }
			public int chartVersion { get; set; }
			public int datasourceVersion { get; set; }
			public int? parentId { get; set; }
		}

		/// <summary>
		/// Returns null for null input. Sorts each entry's Value in place, changing the caller's
		/// objects, then orders entries by first value, Key and ValuesType; a null Value stays
		/// null.
		/// </summary>
		public static List<UsersProperty> SortWhereList(List<UsersProperty> where)
		{
			if (where == null)
				return null;

			return where.Select(m =>
			{
				m.Value = m.Value?.OrderBy(n => n).ToList();
				return m;
			}).OrderBy(m => m.Value?.FirstOrDefault()).ThenBy(m => m.Key).ThenBy(m => m.ValuesType).ToList();
		}

        /// <summary>
        /// Drops filters whose Value is null or empty before sorting and hashing, then loads only
        /// top-level comments (ParentId null) whose stored hash matches.
        /// </summary>
        public static List<CommentInfo> getComment(int chartId, List<UsersProperty> where)
        {
            where = SortWhereList(where?.Where(m => m.Value?.Count > 0).ToList());
            DashboardAppDataEntities ent = new DashboardAppDataEntities();
            var whereHash = getHashFromWhere(where);
            var mComm = ent.tbl_Comments.Where(m => m.ChartId == chartId && whereHash.Equals(m.WhereHash) && m.ParentId == null).ToList();
            return getRecursiveComments(mComm);
        }

        /// <summary>
        /// Recurses through each comment's child collection with no depth limit, so each comment
        /// arrives with its full reply subtree.
        /// </summary>
        public static List<CommentInfo> getRecursiveComments(ICollection<tbl_Comments> t)
		{
            return t
				 .Select(m => new CommentInfo(m) { childs = getRecursiveComments(m.tbl_Comments1) })
				.ToList();
		}

        /// <summary>
        /// Two filters are equal when their Keys match and each value list contains every value of
        /// the other, so [x, y] equals [y, x, x]. The hash uses only Key, which equal items share.
        /// </summary>
        private class UsersPropertyComparer : IEqualityComparer<UsersProperty>
        {
            public bool Equals(UsersProperty g1, UsersProperty g2)
            {
                var key = g1.Key.Equals(g2.Key);
                var firstValueEqual = g1.Value?.Except(g2.Value).Count() == 0 && g2.Value?.Except(g1.Value).Count() == 0;
                return key && firstValueEqual;
            }

            public int GetHashCode(UsersProperty obj)
            {
                return obj.Key.GetHashCode();
            }
        }

        /// <summary>
        /// A null list hashes like an empty one. Duplicates are removed after sorting, keeping the
        /// first, and the JSON is hashed with SHA-256 into 64 uppercase hex characters without
        /// dashes.
        /// </summary>
        public static string getHashFromWhere(List<UsersProperty> where)
        {
            if(where == null)
            {
                where = new List<UsersProperty>();
            }

            var json = JsonConvert.SerializeObject(SortWhereList(where).Distinct(new UsersPropertyComparer()).ToList());

            var sha256 = new SHA256CryptoServiceProvider();
            sha256.ComputeHash(Encoding.UTF8.GetBytes(json));
            return BitConverter.ToString(sha256.Hash).Replace("-", string.Empty);
        }
    }
}
