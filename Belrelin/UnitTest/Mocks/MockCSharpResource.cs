/*
 * Test double for ICSharpResource. contains_name does a case-sensitive List lookup over a copy of
 * the names given to the constructor; a null array throws there.
 */
using System.Collections.Generic;
using Belrelin.GUI;

namespace Belrelin.UnitTest.Mocks
{
    public partial class MockCSharpResource : ICSharpResource
    {
        List<string> fake_data_names = null;

        public MockCSharpResource(string[] names)
        {
            fake_data_names = new List<string>(names);
        }

        public bool contains_name(string name)
        {
            return fake_data_names.Contains(name);
        }
    }
}
