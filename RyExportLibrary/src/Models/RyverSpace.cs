/*
 * Json.NET shapes for space query responses. Each wraps its payload under "d", with "__count"
 * giving a total where present. The shapes carry a bare count, item ids with a count, item ids
 * with subjects and comment counts, or a task board whose categories hold tasks. The two item-list
 * parsers return null for a null object; the task board parser has no such check.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RyExportLibrary.Models;

public class SpaceWithCount
{
    public static SpaceWithCount ParseFromJson(string spaceJson)
    {
        // JsonConvert.DeserializeObject returns null when the text is the JSON literal null.
        return JsonConvert.DeserializeObject<SpaceWithCount>(spaceJson);
    }

    [JsonProperty(PropertyName = "d")]
    public DataWithCount Data { get; set; }
}

public class DataWithCount
{
    /// <summary>
    /// Mapped explicitly because the "__count" key cannot be matched from the property name.
    /// </summary>
    [JsonProperty(PropertyName = "__count")]
    public long CountValue { get; set; }
}

public class SpaceWithItemIdsAndCount
{
    public static SpaceWithItemIdsAndCount ParseFromObject(JObject spaceObj)
    {
        if (spaceObj == null)
        {
            return null;
        }
        return spaceObj.ToObject<SpaceWithItemIdsAndCount>();
    }

    [JsonProperty(PropertyName = "d")]
    public DataWithItemIdsAndCount Data { get; set; }
}

public class DataWithItemIdsAndCount
{
    /// <summary>
    /// Null when the response has no "results" field.
    /// </summary>
    public ItemWithId[] Results { get; set; }

    [JsonProperty(PropertyName = "__count")]
    public long CountValue { get; set; }
}

public class ItemWithId
{
    public string Id { get; set; }
}

public class SpaceWithItemIdSubjectsAndCount
{
    public static SpaceWithItemIdSubjectsAndCount ParseFromObject(JObject spaceObj)
    {
        if (spaceObj == null)
        {
            return null;
        }
        return spaceObj.ToObject<SpaceWithItemIdSubjectsAndCount>();
    }

    [JsonProperty(PropertyName = "d")]
    public DataWithItemIdSubjectsAndCount Data { get; set; }
}

public class DataWithItemIdSubjectsAndCount
{
    /// <summary>
    /// Null when the response has no "results" field.
    /// </summary>
    public ItemWithIdSubject[] Results { get; set; }

    [JsonProperty(PropertyName = "__count")]
    public long CountValue { get; set; }
}

public class ItemWithIdSubject
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public long CommentsCount { get; set; }
}

public class TaskBoardWithIds
{
    public static TaskBoardWithIds ParseFromObject(JObject spaceJsonObject)
    {
        // A null argument throws here instead of returning null.
        return spaceJsonObject.ToObject<TaskBoardWithIds>();
    }

    [JsonProperty(PropertyName = "d")]
    public DataWithTaskCategories Data { get; set; }
}

public class DataWithTaskCategories
{
    public Categories Categories { get; set; }
}

public class Categories
{
    public Category[] Results { get; set; }
}

public class Category
{
    public string Name { get; set; }
    public CategoryTasks Tasks { get; set; }
}

public class CategoryTasks
{
    public RyverTask[] Results { get; set; }
}

public class RyverTask
{
    public string Id { get; set; }
    public string Short { get; set; }
    public string Subject { get; set; }
    public long CommentsCount { get; set; }
    public long AttachmentsCount { get; set; }

    /// <summary>
    /// Uses the short code when it has content; otherwise it falls back to "Id_" plus the id, e.g.
    /// an empty Short and Id "42" give "Id_42".
    /// </summary>
    public string MakeTaskIdentifier()
    {
        string result = "";
        if (string.IsNullOrWhiteSpace(Short))
        {
            result = "Id_" + Id;
        }
        else
        {
            result = Short;
        }
        return result;
    }
}
