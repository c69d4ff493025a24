// Stand-in for the phone's LINQ to SQL (System.Data.Linq) over its local database:
// "Data Source=isostore:PATH" names a file in isolated storage holding the rows as XML elements
// named after the entity class, one attribute a column. Table<T> answers LINQ over the rows, read
// once a context (a missing file makes the query fail), and SubmitChanges writes them all back.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Data.Linq.Mapping;
using System.Xml.Linq;

namespace System.Data.Linq
{
    public class DataContext
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly string path;
        private readonly List<Type> entities = new List<Type>();
        private Dictionary<Type, IList> rows;

        public DataContext(string connectionString)
        {
            path = connectionString.Substring(connectionString.IndexOf("isostore:") + 9).TrimStart('/');
            foreach (FieldInfo field in GetType().GetFields())
            {
                if (!field.FieldType.IsGenericType || field.FieldType.GetGenericTypeDefinition() != typeof(Table<>)) continue;
                entities.Add(field.FieldType.GetGenericArguments()[0]);
                field.SetValue(this, Activator.CreateInstance(field.FieldType, Members, null, new object[] { this }, null));
            }
        }

        internal IList Rows(Type entity)
        {
            if (rows == null)
            {
                XElement database;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream file = store.OpenFile(path, FileMode.Open, FileAccess.Read))
                {
                    database = XElement.Load(file);
                }
                var loaded = new Dictionary<Type, IList>();
                foreach (Type type in entities)
                {
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
                    List<MemberInfo> columns = Columns(type);
                    foreach (XElement row in database.Elements(type.Name))
                    {
                        object created = Activator.CreateInstance(type);
                        foreach (MemberInfo column in columns)
                        {
                            string value = (string)row.Attribute(column.Name);
                            if (value != null) SetValue(column, created, Convert.ChangeType(value, ValueType(column), CultureInfo.InvariantCulture));
                        }
                        list.Add(created);
                    }
                    loaded[type] = list;
                }
                rows = loaded;
            }
            return rows[entity];
        }

        public void SubmitChanges()
        {
            var database = new XElement("Database");
            foreach (Type type in entities)
            {
                List<MemberInfo> columns = Columns(type);
                foreach (object entity in Rows(type))
                {
                    database.Add(new XElement(type.Name, columns.Where(c => GetValue(c, entity) != null)
                        .Select(c => new XAttribute(c.Name, Convert.ToString(GetValue(c, entity), CultureInfo.InvariantCulture)))));
                }
            }
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (IsolatedStorageFileStream file = store.CreateFile(path))
            {
                database.Save(file);
            }
        }

        /// <summary>The [Column] fields and properties that hold plain values (the row version is not kept).</summary>
        private static List<MemberInfo> Columns(Type type)
        {
            // A Nullable<T> value type does not implement IConvertible, so nullable columns and
            // Binary row versions are neither read nor saved. LINQ to SQL stores both kinds.
            return type.GetMembers(Members).Where(m => m.GetCustomAttribute<ColumnAttribute>() != null
                && (m is FieldInfo || m is PropertyInfo) && typeof(IConvertible).IsAssignableFrom(ValueType(m))).ToList();
        }

        private static Type ValueType(MemberInfo member)
        {
            return member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType;
        }

        private static object GetValue(MemberInfo member, object entity)
        {
            return member is FieldInfo field ? field.GetValue(entity) : ((PropertyInfo)member).GetValue(entity);
        }

        private static void SetValue(MemberInfo member, object entity, object value)
        {
            if (member is FieldInfo field) field.SetValue(entity, value);
            else ((PropertyInfo)member).SetValue(entity, value);
        }
    }

    /// <summary>
    /// Unlike LINQ to SQL's Table&lt;T&gt;, this one only enumerates. There is no InsertOnSubmit or
    /// DeleteOnSubmit, and queries run as LINQ to Objects over the loaded list rather than as SQL.
    /// </summary>
    public sealed class Table<TEntity> : IEnumerable<TEntity> where TEntity : class
    {
        private readonly DataContext context;

        internal Table(DataContext context)
        {
            this.context = context;
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return ((List<TEntity>)context.Rows(typeof(TEntity))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class EntitySet<TEntity> : Collection<TEntity> where TEntity : class
    {
        private readonly Action<TEntity> onAdd, onRemove;

        public EntitySet(Action<TEntity> onAdd, Action<TEntity> onRemove)
        {
            this.onAdd = onAdd;
            this.onRemove = onRemove;
        }

        public void Assign(IEnumerable<TEntity> entitySource)
        {
            foreach (TEntity entity in this.ToList()) Remove(entity);
            foreach (TEntity entity in entitySource.ToList()) Add(entity);
        }

        protected override void InsertItem(int index, TEntity item)
        {
            base.InsertItem(index, item);
            onAdd(item);
        }

        protected override void RemoveItem(int index)
        {
            TEntity item = this[index];
            base.RemoveItem(index);
            onRemove(item);
        }
    }

    /// <summary>
    /// Entity is a plain holder. LINQ to SQL loads an EntityRef or EntitySet from the keys named in
    /// AssociationAttribute, but here association rows are never loaded or saved.
    /// </summary>
    public struct EntityRef<TEntity> where TEntity : class
    {
        public TEntity Entity { get; set; }
    }

    public sealed class Binary { }
}

namespace System.Data.Linq.Mapping
{
    public enum AutoSync { Default, Always, Never, OnInsert, OnUpdate }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ColumnAttribute : Attribute
    {
        /// <summary>
        /// None of these settings is read by this stub. Only the presence of the attribute marks a
        /// column.
        /// </summary>
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
        public string DbType { get; set; }
        public bool CanBeNull { get; set; }
        public AutoSync AutoSync { get; set; }
        public bool IsVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class AssociationAttribute : Attribute
    {
        public string Storage { get; set; }
        public string ThisKey { get; set; }
        public string OtherKey { get; set; }
        public bool IsForeignKey { get; set; }
    }
}
