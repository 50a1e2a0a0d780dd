/*
 * A database table's name together with the list of Column descriptions read for it.
 */
using System.Collections.Generic;

namespace Effinator.Domain
{
    public class Table
    {
        public string Name { get; set; }
        public IList<Column> Columns { get; set; }
    }
}
