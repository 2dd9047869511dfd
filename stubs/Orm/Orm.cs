// Stand-in for the ORM library the add-in names (namespaces DevExpress.Xpo and
// DevExpress.Data.Filtering), which no package registry serves: an in-memory unit of work with
// only the members the add-in, its forms and the example call. "ID" is every object's key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo
{
    public class Session
    {
        private readonly List<XPBaseObject> stored = new List<XPBaseObject>();
        private readonly List<XPBaseObject> changed = new List<XPBaseObject>();
        private int lastId;

        internal void Track(XPBaseObject obj)
        {
            if (!changed.Contains(obj)) changed.Add(obj);
        }

        /// <summary>Raised after CommitChanges saved the objects.</summary>
        public event EventHandler Committed;

        internal IEnumerable<T> Objects<T>() => stored.OfType<T>();

        public T GetObjectByKey<T>(object key) where T : XPBaseObject
        {
            return stored.OfType<T>().FirstOrDefault(o => Equals(o.GetMemberValue("ID"), Convert.ToInt32(key)));
        }

        /// <summary>Saves every new or changed object; a new one gets the next free ID.</summary>
        public void CommitChanges()
        {
            foreach (XPBaseObject obj in changed.ToArray())
            {
                obj.OnSaving();
                if (obj.GetMemberValue("ID") == null)
                {
                    obj.SetMemberValue("ID", ++lastId);
                    stored.Add(obj);
                }
                obj.Saved();
            }
            changed.Clear();
            Committed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class UnitOfWork : Session
    {
    }

    public abstract class XPBaseObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, object> committed;

        protected XPBaseObject(Session session)
        {
            Session = session;
            session.Track(this);
        }

        public Session Session { get; }

        public object GetMemberValue(string propertyName)
        {
            return values.TryGetValue(propertyName, out object value) ? value : null;
        }

        public void SetMemberValue(string propertyName, object newValue)
        {
            values[propertyName] = newValue;
            Session.Track(this);
        }

        /// <summary>Drops unsaved changes; an object that was never saved keeps its values.</summary>
        public void Reload()
        {
            if (committed == null) return;
            values.Clear();
            foreach (var pair in committed) values[pair.Key] = pair.Value;
        }

        protected internal virtual void OnSaving()
        {
        }

        internal void Saved()
        {
            committed = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>The saved objects of type T that fit the criteria (all of them for null).</summary>
    public class XPCollection<T> : IEnumerable<T> where T : XPBaseObject
    {
        private readonly List<T> items;

        public XPCollection(Session session, CriteriaOperator criteria)
        {
            items = session.Objects<T>().Where(o => criteria == null || criteria.Fit(o)).ToList();
        }

        public int Count => items.Count;

        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace DevExpress.Data.Filtering
{
    /// <summary>
    /// Understands "F = ?" and "F LIKE ?" (% wildcards, case-insensitive) joined by AND, with
    /// positional values.
    /// </summary>
    public class CriteriaOperator
    {
        private readonly List<Match> terms;
        private readonly object[] values;

        private CriteriaOperator(List<Match> terms, object[] values)
        {
            this.terms = terms;
            this.values = values;
        }

        public static CriteriaOperator Parse(string criteria, params object[] parameters)
        {
            var terms = new List<Match>();
            foreach (string term in Regex.Split(criteria.Trim(), @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match m = Regex.Match(term, @"^(\w+)\s*(=|LIKE)\s*\?$", RegexOptions.IgnoreCase);
                if (!m.Success)
                    throw new ArgumentException("Unsupported criteria: " + term);
                terms.Add(m);
            }
            return new CriteriaOperator(terms, parameters ?? new object[0]);
        }

        internal bool Fit(Xpo.XPBaseObject obj)
        {
            for (int i = 0; i < terms.Count; i++)
            {
                string value = Convert.ToString(obj.GetMemberValue(terms[i].Groups[1].Value)) ?? "";
                string wanted = i < values.Length ? Convert.ToString(values[i]) : null;
                bool like = terms[i].Groups[2].Value.ToUpperInvariant() == "LIKE";
                if (wanted == null || !(like
                        ? Regex.IsMatch(value, "^" + Regex.Escape(wanted).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                        : value == wanted))
                    return false;
            }
            return true;
        }
    }
}
