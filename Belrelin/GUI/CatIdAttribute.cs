using System;
using System.ComponentModel;

namespace Belrelin.GUI
{
    /// <summary>
    ///     <para>A simple attribute class marking a member with a category id as an alternative to <see cref="CategoryAttribute" />.</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class CatIdAttribute : CategoryAttribute
    {
        /// <summary>
        /// It must be greater or equal than zero to represent category name string index
        /// </summary>
        private int m_CategoryId = 0;

        /// <summary>
        /// Leaves CategoryId at 0 and the category at the base class default.
        /// </summary>
        public CatIdAttribute() : base() { }

        /// <summary>
        /// CatIdAttribute class
        /// </summary>
        /// <param name="categoryId">Must be greater or equal than zero to represent category name string index</param>
        public CatIdAttribute(int categoryId)
        {
            // The value is not range-checked, so a negative id is stored as given.
            this.CategoryId = categoryId;
        }

        /// <summary>
        /// Index of category name string
        /// </summary>
        public int CategoryId
        {
            get { return this.m_CategoryId; }
            set { this.m_CategoryId = value; }
        }
    }
}
