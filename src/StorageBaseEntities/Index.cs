/*
 * Describe search indexes as plain serializable shapes: an IndexInfo lists indexes, and each Index
 * adds a name, alias, document count and security members to the metadata it inherits. Security
 * members tie an index and application type to read and write flags and to a member, whose tags
 * label texts such as a name or RFC.
 */
using System;
using System.Collections.Generic;

namespace StorageBaseEntities
{
    public class IndexInfo
    {
        public List<Index> ListIndexDirectory { get; set; }
    }

    public class IndexInfoReturn
    {
        public IndexMetadata metadata { get; set; }
    }

    /// <summary>
    /// Inherits the metadata property, so one Index carries both its summary fields and its
    /// IndexMetadata.
    /// </summary>
    public class Index : IndexInfoReturn
    {
        public string name { get; set; }
        public string alias { get; set; }
        public string accessibility { get; set; }
        public int numDocs { get; set; }
        public List<IndexSecurityMember> securityMembers { get; set; }
    }

    public class IndexMetadata
    {
        public string guid { get; set; }
        public string alias { get; set; }
        public string version { get; set; }
        public AccessibilityType accessibility { get; set; }
        /// <summary>
        /// Nullable, so an index that has no synchronization or timestamp value holds null rather
        /// than DateTime.MinValue.
        /// </summary>
        public DateTime? synchronized { get; set; }
        public DateTime? timeStamp { get; set; }
    }

    public enum AccessibilityType
    {
    }

    public class IndexTag
    {
    }

    public class IndexSecurityMember
    {
        public string index { get; set; }
        public ApplicationType application { get; set; }
        public bool read { get; set; }
        public bool write { get; set; }
        public Member member { get; set; }
    }

    public enum ApplicationType
    {
    }

    public class Member
    {
        public string guid { get; set; }
        public MemberType type { get; set; }
        /// <summary>
        /// Each tag pairs a text with a MemberTagType saying what the text is.
        /// </summary>
        public MemberTag[] MemberTags { get; set; }
    }

    public enum MemberType
    {
        company
    }

    public class MemberTag
    {
        public MemberTagType type { get; set; }
        public string text { get; set; }
    }

    public enum MemberTagType
    {
        Name,
        RFC,
        userName
    }
}
