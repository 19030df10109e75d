/*
 * An attribute placed on error-code enums to tie each enum to a GUI test item. AllowMultiple lets
 * one enum be tagged for several items.
 */
using Belrelin.GUI;
using System;

namespace Belrelin
{
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = true)]
    public class ErrorCodeForTestItemAttribute : Attribute
    {
        public readonly GuiTestItemName test_item_name;

        public ErrorCodeForTestItemAttribute(GuiTestItemName enum_item)
        {
            this.test_item_name = enum_item;
        }
    }
}
