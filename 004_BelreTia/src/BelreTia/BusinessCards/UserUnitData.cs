using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebControls;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Represent the user unit (user, security group or SharePoint group)
    /// </summary>
    [Serializable]
    public class UserUnitData
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type of the unit.
        /// </summary>
        /// <value>The type of the unit.</value>
        [XmlAttribute]
        public UserUnitType UnitType { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserUnitData"/> class.
        /// </summary>
        public UserUnitData()
        {
            Name = "";
            UnitType = UserUnitType.User;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserUnitData"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="unitType">Type of the unit.</param>
        public UserUnitData(string name, UserUnitType unitType)
        {
            Name = name;
            UnitType = unitType;
        }

        /// <summary>
        /// Gets the user-units list from the people picker entities collection.
        /// </summary>
        /// <param name="entities">The picker entities.</param>
        /// <returns>The user-unit list.</returns>
        public static List<UserUnitData> GetUserUnitsFromPickerEntities(IEnumerable entities)
        {
            // Each entity must be a PickerEntity with a PrincipalType whose text names a
            // UserUnitType. A missing PrincipalType raises SaveSettingsException, and an unknown
            // name makes Enum.Parse throw.
            var userUnits = new List<UserUnitData>();
            foreach (var e in entities)
            {
                var entity = e as PickerEntity;
                UserUnitType type;
                if (entity.EntityData.ContainsKey("PrincipalType"))
                    type = (UserUnitType) Enum.Parse(typeof (UserUnitType), entity.EntityData["PrincipalType"].ToString());
                else
                    throw new Layouts.SaveSettingsException(string.Format("Entity {0} has unknown type!", entity.Key));

                // Types not listed below are dropped without error.
                switch (type)
                {
                    case UserUnitType.User:
                        // Users whose key has the form DOMAIN\name are stored by their lowercased
                        // Description. Other users are stored by their lowercased Key.
                        userUnits.Add(entity.Key.Contains("\\")
                                          ? new UserUnitData(entity.Description.ToLower(), type)
                                          : new UserUnitData(entity.Key.ToLower(), type));
                        break;
                    case UserUnitType.SecurityGroup:
                    case UserUnitType.DistributionList:
                        // Directory groups are stored by Description with case kept. SharePoint
                        // groups are stored by Key.
                        userUnits.Add(new UserUnitData(entity.Description, type));
                        break;
                    case UserUnitType.SharePointGroup:
                        userUnits.Add(new UserUnitData(entity.Key, type));
                        break;
                }
            }
            return userUnits;
        }
    }
}
