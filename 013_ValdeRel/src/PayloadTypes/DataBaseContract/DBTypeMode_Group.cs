/*
 * String-only record types for group, user, company, department, membership, official account,
 * organization, staff and table bookkeeping rows. Every property, including counts, flags, ids and
 * timestamps, is a string, so callers must parse values before comparing or summing them.
 * #nullable disable turns off nullable annotations, so these string properties can hold null
 * without compiler warnings, and any property left unset stays null. Property names are lower or
 * snake case as written, and any mapping by name depends on them staying exactly so.
 */
#nullable disable

using System.Security.Cryptography;

namespace ValdeRel.PayloadTypes.DataBaseContract
{
    /// <summary>
    /// usersCount is text, so "3" must be parsed to 3 before counting.
    /// </summary>
    public class GroupInfo
    {
        public string groupId { set; get; }
        public string usersCount { set; get; }
        public string groupUser { set; get; }
        public string allContentGroup { set; get; }
    }

    /// <summary>
    /// isNuc is a string, not a bool, so checks compare text as stored.
    /// </summary>
    public class UserInfo
    {
        public string id { set; get; }
        public string icon { set; get; }
        public string isNuc { set; get; }
        public string name { set; get; }
        public string type { set; get; }

    }
    /// <summary>
    /// parent_id, group_id and member_count are strings; parsing member_count "25" gives 25, and a
    /// null or non-numeric value needs handling by the caller.
    /// </summary>
    public class Companies
    {
        public string id { get; set; }
        public string type { get; set; }
        public string parent_id { get; set; }
        public string name { get; set; }
        public string name_keyword_initial { get; set; }
        public string name_keyword_full { get; set; }
        public string name_pinyin_full { get; set; }
        public string full_name { get; set; }
        public string address { get; set; }
        public string logo_url { get; set; }
        public string contact_phone { get; set; }
        public string contact_email { get; set; }
        public string group_id { get; set; }
        public string member_count { get; set; }
        public string hidden { get; set; }
        /// <summary>
        /// int_p1 and int_p2 hold strings as declared, just like vchar_p3 and vchar_p4.
        /// </summary>
        public string int_p1 { get; set; }
        public string int_p2 { get; set; }
        public string vchar_p3 { get; set; }
        public string vchar_p4 { get; set; }
        /// <summary>
        /// Compared as text, "10" sorts before "9", so parse versions before ordering them.
        /// </summary>
        public string version { get; set; }
    }

    /// <summary>
    /// Shares most company columns and adds manager_id, company_id and full-name keyword fields; it
    /// has no vchar_p4.
    /// </summary>
    public class Department
    {
        public string id { get; set; }
        public string parent_id { get; set; }
        public string name { get; set; }
        public string name_keyword_initial { get; set; }
        public string name_keyword_full { get; set; }
        public string full_name { get; set; }
        public string full_name_keyword_initial { get; set; }
        public string full_name_keyword_full { get; set; }
        public string name_pinyin_full { get; set; }
        public string manager_id { get; set; }
        public string company_id { get; set; }
        public string group_id { get; set; }
        public string member_count { get; set; }
        public string int_p1 { get; set; }
        public string int_p2 { get; set; }
        public string vchar_p3 { get; set; }
        public string version { get; set; }
    }
    /// <summary>
    /// Pairs group_id with staff_id; role, gorder and mute_status are raw strings, and create_dt is
    /// unparsed date text.
    /// </summary>
    public class Group_member
    {
        public string id { get; set; }
        public string group_id { get; set; }
        public string staff_id { get; set; }
        public string alias { get; set; }
        public string role { get; set; }
        public string gorder { get; set; }
        public string mute_status { get; set; }
        public string create_dt { get; set; }
    }


    /// <summary>
    /// Flag-like fields such as need_join_permit and is_all_mute are strings, so their true and
    /// false spelling is whatever the source stored.
    /// </summary>
    public class Groups
    {
        public string id { get; set; }
        public string name { get; set; }
        public string name_keyword_initial { get; set; }
        public string name_keyword_full { get; set; }
        public string portrait_url { get; set; }
        public string type { get; set; }
        public string creator_id { get; set; }
        public string member_count { get; set; }
        public string max_count { get; set; }
        public string manager_id { get; set; }
        public string organization_id { get; set; }
        public string update_dt { get; set; }
        public string need_join_permit { get; set; }
        public string is_all_mute { get; set; }
        public string group_status { get; set; }
        public string invite_member { get; set; }
        public string publish_group_notice { get; set; }
        public string view_chat_history { get; set; }
    }
    /// <summary>
    /// menu_config is one string; this class does not parse any structure inside it.
    /// </summary>
    public class Official_account_info
    {
        public string id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string name_keyword_initial { get; set; }
        public string name_keyword_full { get; set; }
        public string logo_url { get; set; }
        public string state { get; set; }
        public string description { get; set; }
        public string create_date { get; set; }
        public string update_date { get; set; }
        public string menu_config { get; set; }
        public string home_page_url { get; set; }
    }

    /// <summary>
    /// Pairs a parent_uid and parent_type with a member_uid and member_type; path and path_str are
    /// both strings with no parsing here.
    /// </summary>
    public class Organization2
    {
       public string virtual_id { get; set; }
       public string parent_uid { get; set; }
       public string parent_type { get; set; }
       public string member_uid { get; set; }
       public string member_type { get; set; }
       public string order { get; set; }
       public string alias { get; set; }
       public string path { get; set; }
       public string path_str { get; set; }
       public string create_dt { get; set; }
       public string update_dt { get; set; }
    }

    /// <summary>
    /// Every property name ends in update_dt as written, e.g. nameupdate_dt, so any mapping by name
    /// must use those exact names; all values are strings.
    /// </summary>
    public class Staffs
    {
        public string idupdate_dt { get; set; }
        public string nameupdate_dt { get; set; }
        public string name_keyword_initialupdate_dt { get; set; }
        public string name_keyword_initial_numupdate_dt { get; set; }
        public string name_keyword_fullupdate_dt { get; set; }
        public string name_keyword_full_numupdate_dt { get; set; }
        public string name_pinyin_fullupdate_dt { get; set; }
        public string portrait_urlupdate_dt { get; set; }
        public string emailupdate_dt { get; set; }
        public string staff_noupdate_dt { get; set; }
        public string mobileupdate_dt { get; set; }
        public string telupdate_dt { get; set; }
        public string company_idupdate_dt { get; set; }
        public string depart_idupdate_dt { get; set; }
        public string supervisor_idupdate_dt { get; set; }
        public string is_deletedupdate_dt { get; set; }
        public string duty_nameupdate_dt { get; set; }
        public string duty_keyword_initialupdate_dt { get; set; }
        public string duty_keyword_fullupdate_dt { get; set; }
        public string duty_pinyin_fullupdate_dt { get; set; }
        public string stateupdate_dt { get; set; }
        public string is_executiveupdate_dt { get; set; }
        public string user_typeupdate_dt { get; set; }
        public string portrait_big_urlupdate_dt { get; set; }
        public string executive_levelupdate_dt { get; set; }
        public string int_p1update_dt { get; set; }
        public string int_p2update_dt { get; set; }
        public string vchar_p3update_dt { get; set; }
        public string extraupdate_dt { get; set; }
    }

    /// <summary>
    /// The update time is text, so string order matches time order only when every value uses the
    /// same fixed-width format.
    /// </summary>
    public class Table_update_time
    {
        public string table_name { get; set; }
        public string update_time { get; set; }
    }

    /// <summary>
    /// Pairs a table name with a version string; parse before comparing, since "10" sorts before
    /// "9" as text.
    /// </summary>
    public class Table_version
    {
        public string table_name { get; set; }
        public string version { get; set; }
    }

}
