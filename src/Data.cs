using System;
using System.Collections.Generic;
using System.Collections;

namespace ExperiScope
{
    /// <summary>
    /// The entire datastructure class. This holds all of the information that we're
    /// retrieving in the FileReader function, and this will be where we pass to another
    /// class that'll actually be able to draw this data.
    /// </summary>
    public class Data
    {
        /***************************FIELDS********************************************/
            //Let's see what general things we might need... Numhands,
            //pen/button/puck start intensity, tension changes (as pairs),
            //scope, special event X, command event Y, frequency, percentage, pattern,
            //category...
        private int frequency;
        private float percent;
        private String pattern;
        private List<String> categories;
        private String filename;
        private String path;
        private FileTreeNode matchingNode;
        private RawInfo rawInfo;
        private float duration, stdDev;
        private List<Data> outliers;
        private bool isOutlier;
        private Hashtable elements;
        private String id;
        private bool error;

        /***************************CONSTRUCTOR****************************************/
            //nothing much here, just setting all the strings to empty strings 
            //instead of null. 
        public Data()
        {
            // path, filename and pattern start as empty strings, and the four collections are
            // created here. Their getters never return null unless a setter later puts null in. id
            // and matchingNode still start null.
            path = filename = pattern = "";
            categories = new List<string>();
            rawInfo = new RawInfo();
            elements = new Hashtable();
            outliers = new List<Data>();
        }
        /***************************GET/SET METHODS************************************/
        public bool IsOutlier
        {
            get { return isOutlier; }
            set { isOutlier = value; }
        }
        public float StdDev
        {
            get {  return stdDev; }
            set { stdDev = value; }
        }
        public bool Error
        {
            get { return error; }
            set { error = value; }
        }
        public String ID
        {
            get { return id; }
            set { id = value; }
        }
        public List<Data> Outliers
        {
            // There is no setter, so callers add outliers to this same list rather than replacing
            // it.
            get { return outliers; }
        }
        public Hashtable Elements
        {
            get { return elements; }
        }
        public RawInfo RawInfo
        {
            get { return rawInfo; }
        }

        public float Duration
        {
            get { return duration; }
            set { duration = value; }
        }

        public FileTreeNode MatchingNode
        {
            get { return matchingNode; }
            set { matchingNode = value; }
        }
        public String Path
        {
            get { return path; }
            set { path = value; }
        }
        public String FileName
        {
            get { return filename; }
            set { filename = value; }
        }
        public int Frequency
        {
            get { return frequency; }
            set { frequency = value; }
        }
        public string Category
        {
            get { 
                // Joins the categories with " : " and leaves no trailing separator. For example
                // ["draw", "palette"] gives "draw : palette", one entry gives just that entry, and
                // an empty list gives "".
                string val = "";
                for (int i = 0; i < categories.Count; i++)
                {
                        
                    if (i == categories.Count - 1)
                        val += categories[i];
                    else
                        val = val + categories[i] + " : "; 
                }
                return val; }
        }
        public string Pattern
        {
            get { return pattern; }
            set { pattern = value; }
        }
        public float Percent
        {
            get { return percent; }
            set { percent = value; }
        }
        public List<String> Categories
        {
            get { return categories; }
            // Category walks this list, so it must not be set to null.
            set { categories = value; }
        }
        /* I know I love me some get/set methods in C#, but I think we rarely if ever need all of them...
         * Just use what's here, since I really should only have to worry about that set...
         */
        public int NumHands
        {
            // rawInfo is created in the constructor and has no setter, so this read always goes
            // through that same object.
            get { return rawInfo.NumHands; }
        }
    }
}
