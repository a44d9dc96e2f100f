using System;
using System.IO;
using System.Text.Json.Nodes;

namespace ConfigLib
{
    /// <summary>
    /// Reads the testing and user JSON files from the working directory. A missing file counts as
    /// empty, and a key in the user file overrides the same key in the testing file.
    /// </summary>
    public class TestingConfig
    {
        private readonly bool testing;

        public TestingConfig(string testingFile, string userFile)
        {
            JsonNode value = Read(userFile)["testing"] ?? Read(testingFile)["testing"];
            testing = value != null && value.GetValue<bool>();
        }

        private static JsonObject Read(string fileName)
        {
            string path = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
        }

        public bool IsTestingOnly()
        {
            return testing;
        }
    }
}
