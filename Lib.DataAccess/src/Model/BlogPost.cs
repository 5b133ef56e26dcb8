/*
 * Blog post entity: a title keyed by a Guid marked with the Key attribute.
 */
namespace Lib.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;

    public class BlogPost
    {
        [Key]
        public Guid Id { get; set; }

        public string Title { get; set; }
    }
}
