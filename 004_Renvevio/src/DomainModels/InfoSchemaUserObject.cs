/*
 * Shape of one USER_OBJECTS row: the object's name and its OBJECT_TYPE text.
 */
using System;

namespace Renvevio.DomainModels
{
    internal class InfoSchemaUserObject
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
