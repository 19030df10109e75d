/*
 * Test double for ICSharpResource that answers contains_name from a fixed in-memory list of names.
 */
using Belrelin.MPTool;
using System;
using System.Collections.Generic;

namespace MPToolUnitTest.Mocks
{
    public class MockCSharpResource : ICSharpResource
    {
        private List<string> fake_data_names = null;

        public MockCSharpResource(string[] names)
        {
            fake_data_names = new List<string>(names);
        }

        public bool contains_name(string name)
        {
            return fake_data_names.Contains(name);
        }

        public string value(string name)
        {
            // Only name lookup is supported; asking for a value throws.
            throw new NotImplementedException();
        }
    }
}
