/*
 * Holds one table read from the database together with a project namespace and a target location.
 */
using Effinator.Domain;

namespace Effinator.Tasks.Commands
{
    public class EffinatorObject
    {
        public Table DatabaseTable { get; set; }

        public string ProjectNamespace { get; set; }

        public string TargetLocation { get; set; }
    }
}
