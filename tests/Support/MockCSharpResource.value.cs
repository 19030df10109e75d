using System;

namespace Belrelin.UnitTest.Mocks
{
    /// <summary>
    /// The rest of MockCSharpResource: only membership lookup is faked, so value throws.
    /// </summary>
    public partial class MockCSharpResource
    {
        public string value(string name)
        {
            throw new NotImplementedException();
        }
    }
}
