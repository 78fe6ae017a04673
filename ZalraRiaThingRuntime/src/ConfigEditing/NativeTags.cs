/*
 * Turns the arbitrary objects in a config entry's description tags into name-to-value snapshots.
 * It reads each object's public instance fields and readable properties by reflection and records
 * any read failures. Entry attributes are then derived once from those snapshots.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using ZalraRia.Thing.ConfigEditing.Attributes;

namespace ZalraRia.Thing.Runtime.ConfigEditing;

public sealed class NativeTags{internal NativeTags(IReadOnlyList<TagObject> tags,IReadOnlyList<string> errors){Tags=tags;Errors=errors;Attributes=AttributeReader.Read(tags);}
 public IReadOnlyList<TagObject> Tags{get;}
 public IReadOnlyList<string> Errors{get;}
 public EntryAttributes Attributes{get;}
 /// <summary>
 /// Scans tags in order and returns the first non-null value of the member among tags whose
 /// ShortName is ConfigurationManagerAttributes; null if none has it.
 /// </summary>
 public object? First(string member){foreach(var tag in Tags) if(tag.ShortName=="ConfigurationManagerAttributes"&&tag.TryGet(member,out object? value)&&value!=null) return value;return null;}
 /// <summary>
 /// A null sequence is treated as empty and null tags are skipped. When a field and a property
 /// share a name, the field's value is kept. A throwing getter adds an error naming the type and
 /// member, and reading continues.
 /// </summary>
 public static NativeTags Read(IEnumerable<object?> objects){var tags=new List<TagObject>();var errors=new List<string>();foreach(var obj in objects??Array.Empty<object?>()){if(obj==null)continue;var t=obj.GetType();var members=new Dictionary<string,object?>(System.StringComparer.Ordinal);
// Read fields first, properties after.
foreach(var f in t.GetFields(BindingFlags.Instance|BindingFlags.Public))try{if(!members.ContainsKey(f.Name))members.Add(f.Name,f.GetValue(obj));}catch(Exception ex){errors.Add(t.FullName+"."+f.Name+": "+ex.GetBaseException().Message);}foreach(var p in t.GetProperties(BindingFlags.Instance|BindingFlags.Public))if(p.GetIndexParameters().Length==0&&p.GetGetMethod()!=null&&!members.ContainsKey(p.Name))try{members.Add(p.Name,p.GetValue(obj));}catch(Exception ex){errors.Add(t.FullName+"."+p.Name+": "+ex.GetBaseException().Message);}
 // However many reads failed, a single extra tag marked ReadOnly is appended.
 tags.Add(new TagObject(t.FullName??t.Name,members));}if(errors.Count>0)tags.Add(new TagObject("Almanac.UnreadableTag",new Dictionary<string,object?>{{"ReadOnly",true}}));return new NativeTags(tags.AsReadOnly(),errors.AsReadOnly());}
}
