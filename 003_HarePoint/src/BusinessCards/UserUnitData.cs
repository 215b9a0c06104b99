/*
 * Turns the entities chosen in a people picker into a list of name-and-kind records that can be
 * stored through XML serialization. The kind comes from the entity's PrincipalType data when
 * present, and otherwise from its entity type or group name. The kind then decides whether the key
 * or the description becomes the stored name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WebControls;


namespace HarePoint.BusinessCards
{
    [Serializable]
    public class UserUnitData
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlAttribute]
        public UserUnitType UnitType { get; set; }
        public UserUnitData()
        {
            Name = "";
            UnitType = UserUnitType.User;
        }
        public UserUnitData(string name, UserUnitType unitType)
        {
            Name = name;
            UnitType = unitType;
        }

        public static List<UserUnitData> GetUserUnitsFromPickerEntities(IEnumerable entities)
        {
            var res = new List<UserUnitData>();
            foreach (var entity in entities.Cast<object>().Select(obj => obj as PickerEntity))
            {
                UserUnitType type;
                if (entity.EntityData.ContainsKey("PrincipalType"))
                {
                    // Enum.Parse reads the PrincipalType text as a member name and throws if it is
                    // not one of UserUnitType's members.
                    type = (UserUnitType)Enum.Parse(typeof(UserUnitType), entity.EntityData["PrincipalType"].ToString());
                }
                else
                {
                    // An entity with no PrincipalType and none of the three known type labels
                    // stops the whole conversion with a SaveSettingsException naming the entity
                    // key.
                    if (entity.EntityType == "User" || entity.EntityGroupName == "User")
                        type = UserUnitType.User;
                    else
                        if (entity.EntityType == "SecGroup" || entity.EntityGroupName == "Security Group")
                            type = UserUnitType.SecurityGroup;
                        else
                            if (entity.EntityType == "DL" || entity.EntityGroupName == "Distribution List")
                                type = UserUnitType.DistributionList;
                            else
                                throw new Layouts.SaveSettingsException(string.Format("Entity {0} has unknown type!", entity.Key));
                }
                // Any kind without a case below is left out of the result without an error.
                switch (type)
                {
                    case UserUnitType.User:
                        // Keys containing a backslash store the lowered description instead of the
                        // key; other keys are stored lowered as they are.
                        res.Add(entity.Key.Contains('\\')
                            ? new UserUnitData(entity.Description.ToLower(), type)
                            : new UserUnitData(entity.Key.ToLower(), type));
                        break;
                    case UserUnitType.SecurityGroup:
                    case UserUnitType.DistributionList:
                        res.Add(new UserUnitData(entity.Description, type));
                        break;
                    case UserUnitType.SharePointGroup:
                        res.Add(new UserUnitData(entity.Key, type));
                        break;
                }
            }
            return res;
        }
    }
}
