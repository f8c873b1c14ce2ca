/*
 * Stand-in for the CodeTitans.JSon library, which no package registry serves: the reader and
 * object members the installer calls, with the parsing handed to Newtonsoft.Json.
 */
using Newtonsoft.Json.Linq;

namespace CodeTitans.JSon
{
    public interface IJSonObject
    {
        IJSonObject this[string name] { get; }
        string StringValue { get; }
    }

    public class JSonReader
    {
        public IJSonObject ReadAsJSonObject(string text)
        {
            return new JSonObject(JToken.Parse(text));
        }

        private class JSonObject : IJSonObject
        {
            private readonly JToken mToken;

            public JSonObject(JToken token)
            {
                mToken = token;
            }

            public IJSonObject this[string name]
            {
                get
                {
                    JToken child = mToken[name];
                    if (child == null)
                    {
                        throw new System.Collections.Generic.KeyNotFoundException(name);
                    }
                    return new JSonObject(child);
                }
            }

            public string StringValue
            {
                get { return mToken.Type == JTokenType.Null ? null : mToken.ToString(); }
            }
        }
    }
}
