// The IXamlType / IXamlMember classes that daldaRel-agent_XamlTypeInfo.g.cs builds its type table from.
// Compiled off Windows only: on Windows the XAML compiler generates the provider and these classes itself.
#nullable disable
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Markup;

namespace mimeNo.mimeNo_XamlTypeInfo
{
    /// <summary>A type the framework or a referenced provider defines; this table only names it.</summary>
    internal class XamlSystemBaseType : IXamlType
    {
        /// <summary>
        /// The name and CLR type are fixed here; the four delegates below are filled in afterwards
        /// through their setters, and each one left null switches its capability off.
        /// </summary>
        public XamlSystemBaseType(string fullName, Type underlyingType)
        {
            FullName = fullName;
            UnderlyingType = underlyingType;
        }

        public string FullName { get; }
        public Type UnderlyingType { get; }

        /// <summary>
        /// IsConstructible, IsCollection and IsDictionary are read from whether these delegates are
        /// set. ActivateInstance and RunInitializer tolerate a null delegate, but AddToMap and
        /// AddToVector call theirs directly, so callers check IsDictionary or IsCollection first.
        /// </summary>
        public Func<object> Activator { get; set; }
        public Action StaticInitializer { get; set; }
        public Action<object, object, object> DictionaryAdd { get; set; }
        public Action<object, object> CollectionAdd { get; set; }

        /// <summary>
        /// The defaults describe a type with no base, content property, members, item or key types,
        /// and no binding support; only IsArray comes from the CLR type itself.
        /// </summary>
        public virtual IXamlType BaseType => null;
        public virtual IXamlMember ContentProperty => null;
        public virtual IXamlType BoxedType => null;
        public virtual IXamlType ItemType => null;
        public virtual IXamlType KeyType => null;
        public virtual bool IsArray => UnderlyingType.IsArray;
        public virtual bool IsBindable => false;
        public virtual bool IsMarkupExtension => false;
        public bool IsCollection => CollectionAdd != null;
        public bool IsDictionary => DictionaryAdd != null;
        public bool IsConstructible => Activator != null;

        public virtual IXamlMember GetMember(string name) => null;
        public object ActivateInstance() => Activator?.Invoke();
        public void AddToMap(object instance, object key, object value) => DictionaryAdd(instance, key, value);
        public void AddToVector(object instance, object value) => CollectionAdd(instance, value);
        public void RunInitializer() => StaticInitializer?.Invoke();

        /// <summary>
        /// No conversion from markup text exists at this level, so any string value throws an
        /// ArgumentException naming the type and the value.
        /// </summary>
        public virtual object CreateFromString(string value) =>
            throw new ArgumentException($"{FullName} cannot be created from the string '{value}'.");
    }

    /// <summary>A type this table describes: its members, content property, enum values and flags.</summary>
    internal class XamlUserType : XamlSystemBaseType
    {
        /// <summary>
        /// Members and the content property are kept as long names and resolved through the
        /// provider on every lookup, so a type can be registered before its members.
        /// </summary>
        private readonly XamlTypeInfoProvider _provider;
        private readonly IXamlType _baseType;
        /// <summary>
        /// Short name to long name, e.g. AddMemberName("Text") on type "A.B" stores "Text" →
        /// "A.B.Text"; a repeated short name overwrites the earlier entry.
        /// </summary>
        private readonly Dictionary<string, string> _memberNames = new();
        /// <summary>
        /// Enum names match regardless of case.
        /// </summary>
        private readonly Dictionary<string, object> _enumValues = new(StringComparer.OrdinalIgnoreCase);
        private string _contentPropertyName;
        private bool _isBindable;

        public XamlUserType(XamlTypeInfoProvider provider, string fullName, Type underlyingType, IXamlType baseType)
            : base(fullName, underlyingType)
        {
            _provider = provider;
            _baseType = baseType;
        }

        public bool IsReturnTypeStub { get; private set; }
        public bool IsLocalType { get; private set; }

        public override IXamlType BaseType => _baseType;
        public override bool IsBindable => _isBindable;
        /// <summary>
        /// An explicitly set content property wins; otherwise the base type's is used, which walks
        /// up the chain and ends at null.
        /// </summary>
        public override IXamlMember ContentProperty =>
            _contentPropertyName == null ? _baseType?.ContentProperty : _provider.GetMemberByLongName(_contentPropertyName);

        /// <summary>
        /// Unknown names fall back to the base type, so lookup searches the whole inheritance chain
        /// and gives null at the root.
        /// </summary>
        public override IXamlMember GetMember(string name) =>
            _memberNames.TryGetValue(name, out var longName) ? _provider.GetMemberByLongName(longName) : _baseType?.GetMember(name);

        public override object CreateFromString(string value)
        {
            // A type with no enum values added is not an enum here and gets the base behaviour,
            // which throws.
            if (_enumValues.Count == 0) return base.CreateFromString(value);
            // Enum values: a name, or names joined by commas for flags.
            long bits = 0;
            // Each comma-separated part is ORed in as a name or a plain number. For example, with
            // Red = 1, "red, 4" gives 1 | 4 = 5. An empty part is neither a name nor a number, so
            // it falls back to the base method and throws.
            foreach (var part in value.Split(','))
            {
                var key = part.Trim();
                if (_enumValues.TryGetValue(key, out var v)) bits |= Convert.ToInt64(v);
                else if (long.TryParse(key, out var n)) bits |= n;
                else return base.CreateFromString(value);
            }
            // UnderlyingType must be an enum type here, or Enum.ToObject throws an
            // ArgumentException.
            return Enum.ToObject(UnderlyingType, bits);
        }

        public void AddMemberName(string shortName) => _memberNames[shortName] = FullName + "." + shortName;
        public void AddEnumValue(string name, object value) => _enumValues[name] = value;
        public void SetContentPropertyName(string longName) => _contentPropertyName = longName;
        public void SetIsReturnTypeStub() => IsReturnTypeStub = true;
        public void SetIsLocalType() => IsLocalType = true;
        public void SetIsBindable() => _isBindable = true;
    }

    /// <summary>A member of a type in this table, read and written through the provider's accessors.</summary>
    internal class XamlMember : IXamlMember
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly string _typeName;

        /// <summary>
        /// The member's type is kept as a name and looked up on each read of Type, so members can
        /// be declared before their types are registered.
        /// </summary>
        public XamlMember(XamlTypeInfoProvider provider, string name, string typeName)
        {
            _provider = provider;
            Name = name;
            _typeName = typeName;
        }

        public string Name { get; }
        public IXamlType Type => _provider.GetXamlTypeByName(_typeName);
        public IXamlType TargetType => null;
        public bool IsAttachable => false;
        public bool IsDependencyProperty { get; private set; }
        public bool IsReadOnly { get; private set; }

        public Func<object, object> Getter { get; set; }
        public Action<object, object> Setter { get; set; }

        public void SetIsDependencyProperty() => IsDependencyProperty = true;
        public void SetIsReadOnly() => IsReadOnly = true;

        /// <summary>
        /// Getter and Setter must be set before these are called; they are invoked directly.
        /// IsReadOnly is only reported and is not checked by SetValue.
        /// </summary>
        public object GetValue(object instance) => Getter(instance);
        public void SetValue(object instance, object value) => Setter(instance, value);
    }
}
