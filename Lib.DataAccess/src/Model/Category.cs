/*
 * Category entity: a name keyed by a Guid marked with the Key attribute.
 */
namespace Lib.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;

    public class Category
    {
        [Key]
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
