/*
 * Holds default lock and skip-when-exist flags plus a list of per-tag rules, each carrying the
 * same two flags for one byte tag. All fields start false, 0 or empty.
 */
using System.Collections.Generic;

namespace Belrelin.Lib
{
    public class SecJrnlRules
    {
        public bool is_default_need_lock = false;
        public bool is_default_skip_when_exist = false;
        public List<ExtendSecJrnlRule> extend_rules = new List<ExtendSecJrnlRule>();
    }

    public class ExtendSecJrnlRule
    {
        public byte tag = 0;
        public bool is_need_lock = false;
        public bool is_skip_when_exist = false;
    }
}
