/*
 * Parses an XML file located under the title storage location in a single forward pass. A subclass
 * constructs it with a file name, calls Read with an element name, and overrides OnReadNode.
 * OnReadNode is invoked for each matching element while the reader sits on that element. The
 * attribute helpers read from the reader's current element, so they only return meaningful values
 * when called from inside OnReadNode. The reader is closed when Read finishes or throws, so one
 * instance serves one pass.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework.Storage;

namespace Framework
{
    /// <summary>
	/// A helper class for deriving custom xml file parsing classes
	/// </summary>
	public class CXmlFile
    {
        protected CXmlFile(string fileName)
        {
            // Backslashes in the stored name are turned into the platform separator before the
            // name is joined to the title location, so layout names written with backslashes still
            // resolve on platforms that use a different separator.
            string file = Path.Combine(StorageContainer.TitleLocation, fileName.Replace('\\', Path.DirectorySeparatorChar));
            mReader = new XmlTextReader(file);
            // A null resolver stops the reader from fetching external resources, such as a DTD
            // that the file references.
            mReader.XmlResolver = null;
        }
		
        protected void Read(string nodeName)
        {
            try
            {
                while (mReader.Read())
                {
                    // MoveToContent skips whitespace, comments and processing instructions. The
                    // name test is case-insensitive, so "window" and "Window" both match, and
                    // matching elements are found at any nesting depth.
                    mReader.MoveToContent();
                    if ((mReader.NodeType == XmlNodeType.Element) && (string.Compare(mReader.Name, nodeName, true) == 0))
                        OnReadNode();
                }
            }
            finally
            {
                // Closing in finally releases the file even when OnReadNode throws; the exception
                // still reaches the caller.
                mReader.Close();
            }
        }
        
        /// <summary>
        /// The base version does nothing; a subclass overrides it to pull attributes of the current
        /// element through the helpers below.
        /// </summary>
        protected virtual void OnReadNode()
        {
        }

        // attribute helper methods

        protected string GetStringAttrib(string attribName)
        {
            // Returns null when the attribute is absent.
            return mReader.GetAttribute(attribName);
        }

        protected int GetIntAttrib(string attribName)
        {
            string val = mReader.GetAttribute(attribName);
            // Unlike the float and bool helpers, this one has no fallback for a missing attribute,
            // so callers rely on the attribute being present and numeric.
            return XmlConvert.ToInt32(val);
        }

        protected float GetFloatAttrib(string attribName)
        {
            float ret = 0.0f;
            string val = mReader.GetAttribute(attribName);
            // A missing attribute yields 0.0f.
            if (val != null)
                ret = XmlConvert.ToSingle(val);
            return ret;
        }

        protected bool GetBoolAttrib(string attribName, bool defaultValue)
        {
            bool ret = defaultValue;
            string val = mReader.GetAttribute(attribName);
            if (val != null)
                ret = (string.Compare(val, "true", true) == 0) || (string.Compare(val, "yes", true) == 0);
            return ret;
        }

        protected TColor GetColorAttrib(string attribName)
        {
            float r = 0, g = 0, b = 0;
            float alpha = 1.0f;
            string val = mReader.GetAttribute(attribName);
            // The value is read as "R,G,B[,A]" with integer channels from 0 to 255, each divided
            // by 255 and clamped. For example, "255,128,0" gives (1, about 0.502, 0, 1), and 300
            // clamps to 1. With fewer than three parts the result is opaque black, and parts
            // beyond the fourth are ignored.
            string[] strings = val.Split(',');
            if (strings.Length >= 3)
            {
                r = XmlConvert.ToInt32(strings[0]);
                r = CMathUtils.Clamp(r / 255.0f, 0.0f, 1.0f);
                g = XmlConvert.ToInt32(strings[1]);
                g = CMathUtils.Clamp(g / 255.0f, 0.0f, 1.0f);
                b = XmlConvert.ToInt32(strings[2]);
                b = CMathUtils.Clamp(b / 255.0f, 0.0f, 1.0f);
                if (strings.Length > 3)
                {
                    alpha = XmlConvert.ToInt32(strings[3]);
                    alpha = CMathUtils.Clamp(alpha / 255.0f, 0.0f, 1.0f);
                }
            }
            return new TColor(r, g, b, alpha);
        }

        protected string[] GetStringListAttrib(string attribName)
        {
            string val = mReader.GetAttribute(attribName);
            return val.Split(',');
        }

        protected TVector3 GetVector3Attrib(string attribName)
        {
            float x = 0, y = 0, z = 0;
            string val = mReader.GetAttribute(attribName);
            string[] strings = val.Split(',');
            // With fewer than three parts the result is the zero vector, and extra parts are
            // ignored. XmlConvert parses with culture-invariant rules, so decimals always use a
            // dot, which keeps them apart from the comma separators.
            if (strings.Length >= 3)
            {
                x = XmlConvert.ToSingle(strings[0]);
                y = XmlConvert.ToSingle(strings[1]);
                z = XmlConvert.ToSingle(strings[2]);
            }
            return new TVector3(x, y, z);
        }

        protected TVector2 GetVector2Attrib(string attribName)
        {
            float x = 0, y = 0;
            string val = mReader.GetAttribute(attribName);
            string[] strings = val.Split(',');
            // With fewer than two parts the result is (0, 0).
            if (strings.Length >= 2)
            {
                x = XmlConvert.ToSingle(strings[0]);
                y = XmlConvert.ToSingle(strings[1]);
            }
            return new TVector2(x, y);
        }

        private XmlTextReader mReader;
    }
}
