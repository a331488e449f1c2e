using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Base of the stored entities: raises PropertyChanged for change-notification tracking, holds
    /// the parsed expression package and the attributes attached while an entity is processed.
    /// </summary>
    public abstract class NotificationEntityBase : INotifyPropertyChanged
    {
        private IExpressionPackage _astPackage;
        private Dictionary<Type, object> _attributes;
        private IExpressionInfo _defaultExpressionInfo;
        private Dictionary<string, string> _values;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets the field and raises PropertyChanged only when the value differs.
        /// </summary>
        protected void SetWithNotify<T>(T value, ref T field, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The parsed pieces of the entity's expressions; created on first use.
        /// </summary>
        public IExpressionPackage AstPackage()
        {
            return _astPackage ??= new ExpressionPackage();
        }

        /// <summary>
        /// Entities with stored expressions override this; the default stores none.
        /// </summary>
        public virtual IExpressionInfo ExpressionInfo()
        {
            return _defaultExpressionInfo ??= new ExpressionInfoBase<NotificationEntityBase>(this);
        }

        /// <summary>
        /// Attaches a value of type T, replacing an earlier one of the same type.
        /// </summary>
        public void WithAttribute<T>(T value)
        {
            (_attributes ??= new Dictionary<Type, object>())[typeof(T)] = value;
        }

        /// <summary>
        /// The attached value of type T, or default when none was attached.
        /// </summary>
        public T Attribute<T>()
        {
            if (_attributes != null && _attributes.TryGetValue(typeof(T), out var value))
            {
                return (T)value;
            }

            return default;
        }

        /// <summary>
        /// Named text values kept with the entity while it is processed, such as the ids an
        /// outside directory gives it ("open.id"); not stored. A missing name reads as null.
        /// Named apart from "Item", which some entities use as a column.
        /// </summary>
        [IndexerName("NamedValue")]
        public string this[string name]
        {
            get => _values != null && _values.TryGetValue(name, out var value) ? value : null;
            set => (_values ??= new Dictionary<string, string>())[name] = value;
        }
    }
}
