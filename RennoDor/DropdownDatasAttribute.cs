/*
 * Attribute that stores the values listed where it is applied and returns that same array through
 * Datas.
 */
using System;

namespace RennoDor
{
    internal class DropdownDatasAttribute : Attribute
    {
        private object[] _datas;
        public object[] Datas { get { return _datas; } }
        public DropdownDatasAttribute(params object[] datas)
        {
            _datas = datas;
        }
    }
}
