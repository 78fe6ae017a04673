/*
 * Holds the result of parsing one native config value: the parsed object, its serialized text,
 * whether it was clamped, and an error message whose absence marks it valid.
 */
namespace ZalraRia.Thing.Runtime.ConfigEditing {
    /// <summary>Inspectable native config value result.</summary>
    public sealed class NativeParsedValue {
        internal NativeParsedValue(object value,string serialized,bool clamped,string error=null){
            Value=value; Serialized=serialized; WasClamped=clamped; Error=error;
        }
        public object Value {get;} public string Serialized {get;} public bool WasClamped {get;} public string Error {get;}
        public bool Valid=>Error==null;
    }
}
