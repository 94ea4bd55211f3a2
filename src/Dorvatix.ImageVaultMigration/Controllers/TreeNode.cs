/*
 * One node of the folder tree returned as JSON; nodes nest through Children.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    public class TreeNode
    {
        /// <summary>
        /// A node is a folder unless its type is set otherwise. Children has no default and stays
        /// null until it is assigned.
        /// </summary>
        public TreeNodeType TreeNodeType { get; set; } = TreeNodeType.Folder;
        public List<TreeNode> Children { get; set; }

        public string Label { get; set; }
        public string Id { get; set; }
    }
}
