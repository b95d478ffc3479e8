/*
 * Maps one text message for an object, identified by ObjectType and ObjectId, in the language
 * Lang.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Messages
    {
        public int Id { get; set; }
        public int ObjectType { get; set; }
        public int ObjectId { get; set; }
        public int Lang { get; set; }
        public string Message { get; set; }
    }
}
