// Stand-in for the Elvavex CMS web layer (not part of this module): the editable model records
// what each editable declares, so that a host can show the form.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elvavex.Web.Components.Editable;
using Elvavex.Web.Services.Editable;

namespace Elvavex.Web
{
    public interface IProgressControl
    {
        Task LogMessage(string message);
        Task Init(int total, int current);
        Task IncrementMain(int step);
        Task Finish();
    }
}

namespace Elvavex.Web.Components.Editable
{
    public enum LookupType
    {
        SingleValue,
    }
}

namespace Elvavex.Web.Services.Editable
{
    public enum EditableEventType
    {
        Saved,
    }

    public class EditableEventArgs
    {
        public EditableEventType EventType { get; set; }
        public Elvavex.Web.Models.EditableContext Context { get; set; }
    }
}

namespace Elvavex.Web.Models
{
    public interface IEditable
    {
        IEnumerable<EditableFieldInfo> GetFields(EditableContext context);
        EditableOptions GetOptions(EditableContext context);
        void RefreshTarget(EditableContext context);
        Task OnEvent(EditableEventArgs e);
    }

    public abstract class EditableBase<T> : IEditable
    {
        public abstract IEnumerable<EditableFieldInfo> GetFields(EditableContext context);

        public virtual EditableOptions GetOptions(EditableContext context)
        {
            return new EditableOptions();
        }

        public virtual void RefreshTarget(EditableContext context)
        {
        }

        public virtual Task OnEvent(EditableEventArgs e)
        {
            return Task.CompletedTask;
        }
    }

    public class EditableContext
    {
        public object Target { get; set; }

        public T GetTarget<T>() where T : class
        {
            return this.Target as T;
        }
    }

    public class EditableOptions
    {
        public string EditTitle { get; set; }
        public bool AllowPopupCreate { get; set; }
        public bool AllowPopupEdit { get; set; }
        public bool AllowDelete { get; set; } = true;
        public bool AllowAutosave { get; set; } = true;
    }

    public enum EditFieldType
    {
        HTMLEditor,
        Area,
        Date,
        Number,
        Code,
    }

    public class MultiObjectEditorOptions
    {
        /// <summary>
        /// Gives the fields of an item from the item type's editable.
        /// </summary>
        public Func<object, IEnumerable<EditableFieldInfo>> OnGetFields { get; set; }
        public Func<object> OnNewItem { get; set; }
    }

    public class LookupEditorOptions
    {
        public string RepositoryName { get; set; }
        public bool AllowNull { get; set; } = true;
        public LookupType? LookupType { get; set; }
        public string LookupKey { get; set; }
        public IEnumerable<string> LookupFields { get; set; }
        public string Order { get; set; }
    }

    public class EditableFieldInfo
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public EditFieldType? Editor { get; set; }
        public bool Grid { get; set; }
        public int? GridOrder { get; set; }
        public string Group { get; set; }
        public Type ItemType { get; set; }
        public MultiObjectEditorOptions MultiObjectOptions { get; set; }
        public LookupEditorOptions LookupOptions { get; set; }

        public EditableFieldInfo WithTitle(string title)
        {
            this.Title = title;
            return this;
        }

        public EditableFieldInfo WithGrid(int? order = null)
        {
            this.Grid = true;
            this.GridOrder = order;
            return this;
        }

        public EditableFieldInfo WithoutGrid()
        {
            this.Grid = false;
            return this;
        }

        public EditableFieldInfo WithEditor(EditFieldType editor)
        {
            this.Editor = editor;
            return this;
        }

        public EditableFieldInfo WithGroup(string group)
        {
            this.Group = group;
            return this;
        }

        public EditableFieldInfo WithMultiObjectEditor<TItem>(Action<MultiObjectEditorOptions> options)
        {
            this.ItemType = typeof(TItem);
            this.MultiObjectOptions = new MultiObjectEditorOptions();
            options(this.MultiObjectOptions);
            return this;
        }

        public EditableFieldInfo WithLookupEditor<TItem>(Func<LookupEditorOptions, LookupEditorOptions> options)
        {
            this.ItemType = typeof(TItem);
            this.LookupOptions = options(new LookupEditorOptions());
            return this;
        }
    }
}
