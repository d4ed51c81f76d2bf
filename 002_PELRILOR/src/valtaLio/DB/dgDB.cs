/*
 * Holds database connection settings that are written as XML attributes on elements typed "db",
 * and a set of named parameter values. The parameter values are kept in one dictionary, which is
 * stored and restored under a single key through ISerializable.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Xml.Serialization;

namespace valtaLio.DB
{
    [XmlType("db")]
    public class QuasalorDBConnectionInfoLic
    {
        [XmlAttribute("srv")]
        public string srv { set; get; }
        [XmlAttribute("db")]
        public string db { set; get; }
        [XmlAttribute("usrc")]
        public int usrc { set; get; }
        [XmlAttribute("eusrc")]
        public int eusrc { set; get; }

    }

    [XmlType("db")]
    public class QuasalorDBConnectionInfo
    {
        [XmlAttribute("id")]
        public string id { set; get; }
        [XmlAttribute("display")]
        public string display { set; get; }
        [XmlAttribute("srv")]
        public string srv { set; get; }
        [XmlAttribute("db")]
        public string db { set; get; }
        [XmlAttribute("usr")]
        public string usr { set; get; }
        [XmlAttribute("pwd")]
        public string pwd { set; get; }
    }

    [Serializable()]
    public class QuasalorDBProcedureParams : ISerializable
    {
        /// <summary>
        /// Keys use the default ordinal, case-sensitive string comparer, so "Id" and "id" are two
        /// separate entries.
        /// </summary>
        private Dictionary<string, object> paramValues = new Dictionary<string, object>();


        public QuasalorDBProcedureParams()
        {
        }


        protected QuasalorDBProcedureParams(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            { throw new ArgumentNullException("info"); }

            // The key "paramValues" must match the one GetObjectData writes. A stream without that
            // key fails here.
            paramValues = (Dictionary<string, object>)info.GetValue("paramValues", typeof(Dictionary<string, object>));
        }

        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("paramValues", paramValues);
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            { throw new System.ArgumentNullException("info"); }

            GetObjectData(info, context);
        }




        /// <summary>
        /// Adds a new name or replaces the value of an existing one, so setting the same name twice
        /// keeps only the last value.
        /// </summary>
        public void SetParamValue(string _paramName, object _paramValue)
        {
            if (paramValues.ContainsKey(_paramName))
            {
                paramValues[_paramName] = _paramValue;
            }
            else
            {
                paramValues.Add(_paramName, _paramValue);
            }
        }


        public void ClearParamValues()
        {
            paramValues.Clear();
        }

        /// <summary>
        /// Returns the dictionary itself, so changes made through it change what this object holds
        /// and serializes.
        /// </summary>
        public Dictionary<string, object> ParamValues
        {
            get { return this.paramValues; }
        }
    }
}
