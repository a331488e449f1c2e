/*
 * Presents a user-defined data field as an EF Core mutable property, so it can take part in
 * relational type mapping. The constructor only records the field and uses its Column as the
 * property name. ClrType and the "TypeMapping" annotation stay empty until WithRelationalMapping
 * runs. That method picks a CLR type and store mapping from the field's NormalizedId, falling back
 * to its BaseType. It then stores the mapping as an annotation and passes the property to an
 * optional callback. Once both ClrType and the annotation are set, later calls return at once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.DomainModels
{
    public class DataFieldProperty : Annotatable, IMutableProperty
    {
        public DataFieldProperty(DataFieldEntity field)
        {
            DataField = field;
            Name = field.Column;
        }

        public DataFieldEntity DataField { get; }

        public IMutableTypeBase DeclaringType { get;  }

        public IMutableEntityType DeclaringEntityType { get; }

        IEntityType IProperty.DeclaringEntityType => DeclaringEntityType;

        ITypeBase IPropertyBase.DeclaringType => DeclaringType;

        public string Name { get; set; }

        public Type ClrType { get; private set; }

        public PropertyInfo PropertyInfo { get; }

        public FieldInfo FieldInfo { get; }

        public bool IsNullable { get; set; }

        public ValueGenerated ValueGenerated { get; set; }

        public PropertySaveBehavior BeforeSaveBehavior { get; set; }

        public PropertySaveBehavior AfterSaveBehavior { get; set; }

        [Obsolete]
        public bool IsReadOnlyBeforeSave { get; set; }

        [Obsolete]
        public bool IsReadOnlyAfterSave { get; set; }

        [Obsolete]
        public bool IsStoreGeneratedAlways { get; set; }

        public bool IsConcurrencyToken { get; set; }
        public bool IsShadowProperty { get; }

        FieldInfo IMutablePropertyBase.FieldInfo { get; set; }

        /// <summary>
        /// Maps BaseType codes to CLR types: 1, 5 and 6 give string, 2 gives int, 3 gives decimal,
        /// 4 gives DateTime and 7 gives bool. Any other code throws ArgumentOutOfRangeException,
        /// which reaches the caller of WithRelationalMapping.
        /// </summary>
        private static Type GetFieldClrType(DataFieldEntity field)
        {
            Type objectType;
            switch (field.BaseType)
            {
                case 1:
                    objectType = typeof(string);
                    break;
                case 2:
                    objectType = typeof(int);
                    break;
                case 3:
                    objectType = typeof(decimal);
                    break;
                case 4:
                    objectType = typeof(DateTime);
                    break;
                case 5:
                    objectType = typeof(string);
                    break;
                case 6:
                    objectType = typeof(string);
                    break;
                case 7:
                    objectType = typeof(bool);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(field.BaseType));
            }

            return objectType;
        }

        [SuppressMessage("Usage", "EF1001:Internal EF Core API usage.", Justification = "Can't avoid.")]
        public void WithRelationalMapping(IRelationalTypeMappingSource mappingSource, Action<IMutableAnnotatable> action)
        {
            // Return early If mapping has already been done
            if (ClrType != null
                && this["TypeMapping"] != null)
            {
                return;
            }

            // Find type mapping for this instance
            Type type;
            var field = DataField;
            RelationalTypeMapping mapping;

            // Nullable by default. The key-like predefined columns below and primary-key user
            // fields switch this off.
            IsNullable = true;

            // Predefined columns, matched by NormalizedId against DefinedColumn, get a fixed type
            // whatever their BaseType is. Any other id falls to the default branch, which reads
            // the field's own settings.
            switch (field.NormalizedId)
            {
                case (int)DefinedColumn.Id:
                case (int)DefinedColumn.Index:
                case (int)DefinedColumn.RIndex:
                case (int)DefinedColumn.CIndex:
                case (int)DefinedColumn.FillUid:
                case (int)DefinedColumn.FillOid:
                    IsNullable = false;
                    type = typeof(int);
                    mapping = mappingSource.FindMapping(type);
                    break;

                case (int)DefinedColumn.ModUid:
                case (int)DefinedColumn.ModOid:
                case (int)DefinedColumn.State:
                case (int)DefinedColumn.Tag:
                    type = typeof(int);
                    mapping = mappingSource.FindMapping(type);
                    break;

                case (int)DefinedColumn.FiilDate:
                case (int)DefinedColumn.ModDate:
                    type = typeof(DateTime);
                    mapping = mappingSource.FindMapping(type);
                    break;

                case (int)DefinedColumn.Workflow:
                case (int)DefinedColumn.Lock:
                    type = typeof(bool);
                    mapping = mappingSource.FindMapping(type);
                    break;

                case (int)DefinedColumn.StringTag:
                    type = typeof(string);
                    // Tag text maps to a Unicode string of size 256.
                    mapping = mappingSource.FindMapping(type, storeTypeName: null, unicode: true, size: 256);
                    break;

                default:
                    IsNullable = !field.PrimaryKey;
                    // A ClrType that is already known takes precedence over the BaseType lookup.
                    // Example: BaseType 1 with FieldLength 50 asks for a Unicode string of size
                    // 50. BaseType 3 with FieldLength 18 and Scale 2 asks for a decimal with
                    // precision 18 and scale 2.
                    type = ClrType ?? GetFieldClrType(field);
                    mapping = mappingSource.FindMapping(
                        type,
                        storeTypeName: null,
                        unicode: field.BaseType == 1,
                        size: field.BaseType == 1 ? field.FieldLength : null,
                        precision: field.BaseType == 3 ? field.FieldLength : null,
                        scale: field.BaseType == 3 ? field.Scale : null);
                    break;
            }
            Check.NotNull(type, nameof(type));

            // If CLR type has been lost, then replace it with the one from the mapping
            if (ClrType == null
                && type != null)
            {
                // ClrType is only filled when it is empty, so a type set earlier is kept. Together
                // with the annotation below, this is what makes later calls return early.
                ClrType = type;
            }

            SetAnnotation("TypeMapping", mapping);

            // The callback receives this property after the mapping annotation is set, so it can
            // read that annotation or add more.
            if (action != null) action(this);
        }
    }
}
