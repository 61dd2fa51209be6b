/*
 * Plain data structs that XML-RPC serialization maps to and from MetaWeblog request and response
 * structs by member name. Structs marked with XmlRpcMissingMapping set to Ignore tolerate members
 * that are absent from the incoming struct. The structs without that attribute keep the library's
 * default handling of missing members.
 */
using System;
using CookComputing.XmlRpc;

namespace EC.API.MetaWeblog {
    public struct BlogInfo {
        public string blogid;
        public string url;
        public string blogName;
    }

    public struct Category {
        public string categoryId;
        public string categoryName;
    }

    [Serializable]
    public struct CategoryInfo {
        public string description;
        public string htmlUrl;
        public string rssUrl;
        public string title;
        public string categoryid;
    }

    [XmlRpcMissingMapping (MappingAction.Ignore)]
    public struct Enclosure {
        public int length;
        public string type;
        public string url;
    }

    [XmlRpcMissingMapping (MappingAction.Ignore)]
    public struct MediaObject {
        public string name;
        public string type;
        /// <summary>
        /// Raw file content; XML-RPC carries a byte array as base64.
        /// </summary>
        public byte[] bits;
    }

    [Serializable]
    public struct MediaObjectInfo {
        public string url;
    }

    [XmlRpcMissingMapping (MappingAction.Ignore)]
    public struct Post {
        /// <summary>
        /// Mapped to the XML-RPC dateTime.iso8601 type.
        /// </summary>
        public DateTime dateCreated;
        public string description;
        public string excerpt;
        public string title;
        public string[] categories;
        public string permalink;
        /// <summary>
        /// Declared as object, so it accepts whichever XML-RPC value type arrives for the id, such
        /// as a string or an integer.
        /// </summary>
        public object postid;
        public string userid;

        //WordPress Custom Fields
        public string wp_slug;

        public Source source;

        // extra
        public Enclosure enclosure;

        public string commentPolicy;
    }

    [XmlRpcMissingMapping (MappingAction.Ignore)]
    public struct Source {
        public string name;
        public string url;
    }

    public struct UserInfo {
        public string userid;
        public string firstname;
        public string lastname;
        public string nickname;
        public string email;
        public string url;
    }
}
