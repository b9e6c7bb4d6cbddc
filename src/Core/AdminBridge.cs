using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mosaik.Schema;
using Tesserae;
using UID;

namespace Mosaik
{
    /// <summary>
    /// The hooks the admin pages register at start (FrontEnd/Admin/AdminRoutes.g.cs): the hash routes App follows,
    /// and the editors other parts of the program open through it.
    /// </summary>
    public static class AdminBridge
    {
        public static Dictionary<string, Func<Parameters, Task>> AdminRoutes { get; } = new Dictionary<string, Func<Parameters, Task>>(StringComparer.Ordinal);

        public static Action<Action> ShowAbbreviationTeachModal { get; set; }

        public static Action<GroupNode> ShowNotifyGroupModal { get; set; }

        public static Func<ScheduledTaskType, Func<Task>, ScheduledTask, SettingsHolder, Task> TaskEditor { get; set; }

        public static Action<Node, Action> ShowNodeEditorModal { get; set; }

        public static Action<bool, Func<SchemaDefinition, Task>> ShowNewSchema { get; set; }

        public static Func<Validator, SettingsHolder, string, string[], Action<Stack>, IComponent> CreateSettingsHolderEditor { get; set; }

        public static Func<string, IReadOnlyList<ScheduledTask>, UID128, ScheduledTaskType?, Func<Task>, Task<IComponent>> RenderTasksList { get; set; }
    }
}
