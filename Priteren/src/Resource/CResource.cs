/*
 * Wraps a component resource manager to look up localized strings, bound either to this class or
 * to a type the caller passes in.
 */
using System;
using System.Text;
using System.ComponentModel;

namespace Resource
{
    public class CResource
    {
        protected ComponentResourceManager Resources ;

        public CResource()
        {
            Resources =
		       new System.ComponentModel.ComponentResourceManager(typeof(CResource));
        }

        public CResource(Type Class)
        {
            Resources =
		       new System.ComponentModel.ComponentResourceManager(Class);
        }


        public string GetString(string Name)
        {
            string temp = " ";
            temp = Resources.GetString(Name);
            // A missing or empty resource comes back as a single space, never null, and escaped
            // "\n" text becomes a real newline.
            if ((temp != null) && (temp.Length > 0))
                temp = temp.Replace("\\n", "\n");
            else
                temp = " ";
            return temp;
        }




    }
}
