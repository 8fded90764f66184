using System;
using System.Collections.Generic;

namespace SyncDB.model
{
    /// <summary>
    /// Data record for one synced item. The *IsKey and *KeyOperator members mark which fields
    /// identify the record when it is updated.
    /// </summary>
    public class Element
    {
        // Attributes
        /// <summary>
        /// Gets or sets the Element name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Element type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the Element stereotype.
        /// </summary>
        public string Stereotype { get; set; }

        /// <summary>
        /// Gets or sets the Element author.
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        /// Gets or sets the Element package GUID.
        /// </summary>
        public string PackageGUID { get; set; }

        /// <summary>
        /// Gets or sets the Element GUID.
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// Gets or sets the Element notes.
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// Gets or sets the Element alias.
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// Gets or sets the Element Version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the Element status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the Element phase.
        /// </summary>
        public string Phase { get; set; }

        /// <summary>
        /// Gets or sets the Element keywords.
        /// </summary>
        public string Keywords { get; set; }

        /// <summary>
        /// Gets or sets the list of package URLs.
        /// </summary>
        public List<string> PackageURL { get; set; }
        /// <summary>
        /// Gets or sets the list of attributes to be synched by the integrations that listen this ItemType
        /// </summary>
        public List<string> AttributesToSync { get; set; }

        /// <summary>
        /// Gets or sets the Element created DateTime.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the Element modified DateTime.
        /// </summary>
        public DateTime Modified { get; set; }

        /// <summary>
        /// Gets or sets the Element tag values.
        /// </summary>
        public List<TagValue> TagValues { get; set; }

        /// <summary>
        /// Gets or sets the Element tag values keys to update
        /// </summary>
        public List<string> TagValuesKey { get; set; }

        /// <summary>
        /// Gets or sets the Element tag values keys operators
        /// </summary>
        public List<string> TagValuesKeyOperator { get; set; }

        /// <summary>
        /// Gets or sets the Element alias is key to update
        /// </summary>
        public bool AliasIsKey { get; set; }

        /// <summary>
        /// Gets or sets the Element alias Operator to update
        /// </summary>
        public string AliasKeyOperator { get; set; }

        /// <summary>
        /// Gets or sets the Element name is key to update
        /// </summary>
        public bool NameIsKey { get; set; }

        /// <summary>
        /// Gets or sets the Element name Operator to update
        /// </summary>
        public string NameKeyOperator { get; set; }

        /// <summary>
        /// Every list member stays null until the caller assigns it.
        /// </summary>
        public Element()
        {
        }
    }
}
