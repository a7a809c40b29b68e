// Replaces the SACI platform's SaciEntities.Security.FeatureAttribute: marks a method with the guid of the feature the security service authorizes.
using System;

namespace SaciEntities.Security
{
    [AttributeUsage(AttributeTargets.Method)]
    public class FeatureAttribute : Attribute
    {
        public FeatureAttribute(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; private set; }
    }
}
