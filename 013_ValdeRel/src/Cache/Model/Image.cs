/*
 * Maps the cached image row to the Image table keyed by Id. Each TableField property is one
 * column; Test has no TableField, so AttributeHelper.GetTableFields leaves it out.
 */
using ValdeRel.Cache.Attibute;

namespace ValdeRel.Cache.Model
{
    [TableName("Image")]
    [TableId("Id")]
    public class Image:BaseModel
    {
        public Image() { }
        [TableField("Id")]
        public string Id { get; set; }
        [TableField("Url")]
        public string Url { get; set; }
        [TableField("Base64")]
        public string Base64 { get; set; }
        [TableField("CreatedAt")]
        public string CreatedAt { get; set; }
        [TableField("UpdatedAt")]
        public string UpdatedAt { get; set; }

        public string Test { get; set; }

    }
}
