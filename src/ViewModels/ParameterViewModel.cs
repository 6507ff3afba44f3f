/*
 * Converts parameters between entity, XML-sourced and view forms, and maps the integer Type code
 * to a .NET type via the UnitType enum.
 */
using System;
using System.Text.Json.Serialization;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Types;
using Lorvitor.Datastore.Services;

namespace Lorvitor.Datastore.ViewModels
{
    public class ParameterViewModel
    {
        public ParameterViewModel()
        {

        }
        public ParameterViewModel(Parameter parameter)
        {
            Id = parameter.Id;
            Name = parameter.Name;
            Type = parameter.Type;
            
        }

        /// <summary>
        /// Built from an XML parameter: label becomes Name, Id stays 0 and IsIdentifier is set to
        /// false rather than left null.
        /// </summary>
        public ParameterViewModel(XMLParameter xmlParam, int type)
        {
            Name = xmlParam.label ;
            Type = type ;
            IsIdentifier = false ;
        }

        /// <summary>
        /// Excluded from JSON output. NONE, STRING and any value outside the listed cases map to
        /// string; for example a Type whose UnitType is NUMBER gives float.
        /// </summary>
        [JsonIgnore]
        public Type GetTypeFromUnitType
        {
            get
            {
                switch ((UnitType)Type)
                {
                    case UnitType.NONE:
                    case UnitType.STRING:
                        return typeof(string);
                    case UnitType.NUMBER:
                        return typeof(float);
                    case UnitType.TIMESPAN:
                        return typeof(TimeSpan);
                    case UnitType.DATETIME:
                        return typeof(DateTime);
                    default:
                        return typeof(string);
                }
            }
        }

        /// <summary>
        /// Copies only Id, Name and Type; IsIdentifier and Order are dropped, while
        /// ToSelectedParameter keeps those but drops Type.
        /// </summary>
        public Parameter ToParameter()
        {
            return new Parameter()
            {
                Id = Id,
                Name = Name,
                Type = Type
            };
        }

        public SelectedParameter ToSelectedParameter()
        {
            return new SelectedParameter()
            {
                Id = Id,
                Name = Name,
                IsIdentifier = IsIdentifier,
                Order = Order
            };
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        /// <summary>
        /// Null means not specified, distinct from the false set by the XML constructor.
        /// </summary>
        public bool? IsIdentifier { get; set; }
        public int? Order { get; set; }
    }

    public class SelectedParameterViewModel
    {
        public SelectedParameterViewModel()
        {

        }
        public SelectedParameterViewModel(Parameter parameter, int type)
        {
            Id = parameter.Id;
            Name = parameter.Name;
            Type = type;
        }
        /// <summary>
        /// Unlike the other constructor, the source Id goes into ParameterId while Id and Type stay
        /// 0.
        /// </summary>
        public SelectedParameterViewModel(ParameterViewModel parameter)
        {
            Name = parameter.Name;
            IsIdentifier = parameter.IsIdentifier;
            Order = parameter.Order;
            ParameterId = parameter.Id;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool? IsIdentifier { get; set; }
        public int? Order { get; set; }
        public int ParameterId { get; set; }
    }
}
