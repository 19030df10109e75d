/*
 * Summarises a SecJrnlRules value as one line showing the default lock and skip-when-exists
 * settings. It also shows, in hex, the tags of extended rules that override each default.
 */
using Belrelin.Lib;
using System.Linq;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using Belrelin.DI;

namespace Belrelin.GUI
{
    public class SecJrnlRuleConverter : TypeConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // A null value shows as an empty string; any other value must be a SecJrnlRules or the
            // cast throws.
            return value == null ? "" :
                ((Func<object>)(() =>
                {
                    var rules = (SecJrnlRules)value;

                    var extend_locks = new List<byte>();
                    var extend_skips = new List<byte>();

                    if (rules.extend_rules != null)
                    {
                        foreach (var rule in rules.extend_rules)
                        {
                            // A tag is listed only when its flag differs from the default, so an
                            // extended rule that matches both defaults does not appear.
                            if (rule.is_need_lock != rules.is_default_need_lock) { extend_locks.Add(rule.tag); }
                            if (rule.is_skip_when_exist != rules.is_default_skip_when_exist) { extend_skips.Add(rule.tag); }
                        }
                    }
                    // With lock default On, skip default Off, and one extended rule tag 0x1A with
                    // lock off, the result is "Lock: On[ext: 1A], Skip when exists: Off".
                    var lock_return = string.Format("Lock: {0}{1}, Skip when exists: {2}{3}",
                        rules.is_default_need_lock ? "On" : "Off",
                        extend_locks.Count == 0 ? "" : string.Format("[ext: {0}]", string.Join(",", extend_locks.Select(b => b.ToString("X2")))),
                        rules.is_default_skip_when_exist ? "On" : "Off",
                        extend_skips.Count == 0 ? "" : string.Format("[ext: {0}]", string.Join(",", extend_skips.Select(b => b.ToString("X2")))));
                    return lock_return;
                }))();
        }
    }
}
