/*
 * Reads a JSON file as plain text in one character-by-character scan and sets Model and Version
 * from the quoted pairs it finds. The constructor runs the scan at once, so both properties are
 * set, or left null, before the object is returned. Only characters between double quotes are
 * collected, so unquoted values and anything inside square brackets are dropped. Braces are
 * ignored, so nested keys land in the same flat set.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RMBrowseTool
{
    class JsonLoader
    {
        private string m_path = "";
        public string Model { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Any exception from reading the file at the given path comes out of this constructor.
        /// </summary>
        public JsonLoader(string path)
        {
            m_path = path;
            Parse();
        }

        private void Parse()
        {
            string json = File.ReadAllText(m_path);

            Dictionary<string, string> d_values = new Dictionary<string, string>();

            bool b_insideData = false;
            bool b_insideKey = true;
            bool b_insideList = false;
            string key = "";
            string value = "";

            for(int i = 0; i < json.Length; i++)
            {
                char theChar = json[i];

                if(theChar == '\"')
                    b_insideData = !b_insideData;
                else if(theChar == ':' && !b_insideData)
                    b_insideKey = false;
                else if(theChar == ',' && !b_insideData)
                {
                    b_insideKey = true;
                    // A pair is stored only once per key and only with a non-empty value. Every
                    // pair, stored or skipped, ends here, so the next key starts empty.
                    if(!d_values.ContainsKey(key) && value != "")
                    {
                        d_values.Add(key, value);
                    }
                    key = "";
                    value = "";
                }
                else if (theChar == '[')
                    b_insideList = true;
                else if (theChar == ']')
                    b_insideList = false;
                else if (b_insideData && !b_insideList)
                {
                    if(b_insideKey)
                        key += theChar.ToString();
                    else
                        value += theChar.ToString();
                }
            }

            // The last pair has no trailing comma, so it is stored here. For
            // {"model":"X1","version":"2"}, the comma stores model=X1 and this line stores
            // version=2.
            if (!d_values.ContainsKey(key) && value != "")
                d_values.Add(key, value);

            // A key missing from the file leaves its property null.
            if (d_values.ContainsKey(KEY_MODEL))
                Model = d_values[KEY_MODEL];

            if (d_values.ContainsKey(KEY_VERSION))
                Version = d_values[KEY_VERSION];
        }

        private readonly string KEY_MODEL = "model";
        private readonly string KEY_VERSION = "version";
    }
}
