/*
 * Models a named environment node with an optional ParentId, an on/off State and a list of
 * BindingVariableEntity items; its four scalar properties pass each new value and their backing
 * field to the inherited SetWithNotify.
 */
using System.Collections.ObjectModel;

namespace Renvevio.DomainModels
{
    public class BindingEnvironmentEntity : NotificationEntityBase
    {
        private long _id;
        private long? _parentId;
        private bool _state;
        private string _name;

        public long Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        public long? ParentId
        {
            get => _parentId;
            set => SetWithNotify(value, ref _parentId);
        }

        public bool State
        {
            get => _state;
            set => SetWithNotify(value, ref _state);
        }

        public string Name
        {
            get => _name;
            set => SetWithNotify(value, ref _name);
        }

        /// <summary>
        /// An auto-property outside SetWithNotify: it is null until assigned, and replacing the
        /// collection raises nothing from this class.
        /// </summary>
        public ObservableCollection<BindingVariableEntity> Variables { get; set; }
    }
}
