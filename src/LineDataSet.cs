/*
 * Holds the geometry of a line array: its outer size, speaker size and SPL, frequency limits, and
 * a map from 1-based speaker index to Speaker. It is built in one of three ways: parsed from a
 * device class's fln XML obtained through FlnXmlResources, generated as an evenly spaced test
 * array, or joined from several sets for a stack. Fields are written only by the constructors and
 * the XML helpers, then read through getters. For XML input the declared speaker count must equal
 * the number of speakers added, or construction throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;


namespace Calderix.Focus
{
    // Converts Line ".." .xml to Usable DataSet. This calouclation don't need the device (so you can
    // use it in a simulation program)
    class LineDataSet
    {

        float width;    // Line Dimension
        float height;   // Line Dimension
        float speakerSize;  // SpeakerSize Diameter
        float offset;   // offset frequencies
        float spacing;  // dist between speakers
        float spl;      // Speaker is singlestationarysource
        float minFreq;  // higher simulationfrequency, gain has to be limited
        
        int speakerCount;
        /// <summary>
        /// These two defaults remain when the XML has no freq or default_sim_freq attribute, or
        /// when no stream exists.
        /// </summary>
        float freq = 20000;
        int defaultSimFreq = 1800;
        /// <summary>
        /// Keys are 1-based speaker indices; the joining constructor offsets them by the running
        /// speaker count, so each part's keys are expected to be 1..SpeakerCount.
        /// </summary>
        Dictionary<int, Speaker> array = new Dictionary<int, Speaker>();

        public LineDataSet(int deviceClass)
        {
            // A null stream leaves every field at its default, including speakerCount 0, without
            // throwing.
            loadXml(FlnXmlResources.GetFlnStream(deviceClass));
        }

        // construct a test array
        public LineDataSet(int subCount, float subDistance)
        {
            speakerSize = .5f;  // diameter
            width = 0.6f;
            // e.g. 4 subs at 0.5 spacing give height 2.0 and positions 0.25, 0.75, 1.25, 1.75,
            // each centred in its slot.
            height = subCount*subDistance;
            freq = 10000;
            offset = 0f;
            spacing = subDistance;
            spl = 120;
            speakerCount = subCount;
            defaultSimFreq = 80; // Hz

            float deviceOffset = subDistance / 2;

            for (int i = 1; i <= speakerCount; i++)
            {
                array.Add(i, new Speaker(i, deviceOffset, speakerSize, spl));
                deviceOffset += spacing;
            }
        }

        public LineDataSet(List<LineDataSet> lineDataStack)
        {
            // Width, frequencies, offset, spacing, speaker size and SPL come from the first set
            // only; count and height are summed over all sets.
            width = lineDataStack[0].Width;
            minFreq = lineDataStack[0].MinFreq;
            freq = lineDataStack[0].MaxFreq;
            offset = lineDataStack[0].Offset;
            spacing = lineDataStack[0].Spacing;
            speakerSize = lineDataStack[0].GetSingleSpeakerSize();
            spl = lineDataStack[0].GetSingleSpeakerSpl();
            defaultSimFreq = lineDataStack[0].DefaultSimFreq;

            foreach (LineDataSet lineDataSet in lineDataStack)
            {
                // join the arrays
                foreach (int key in lineDataSet.Array.Keys)
                {
                    // Keys and positions are shifted by the totals of the earlier sets. After an
                    // 8-speaker set of height 2.4, the next set's key 3 becomes 11 and its
                    // position grows by 2.4.
                    int newKey = speakerCount + key;
                    float newPos = height + lineDataSet.Array[key].Pos;
                    // Each joined speaker is rebuilt with the first set's size and SPL, not copied
                    // from its source set.
                    array.Add(newKey, new Speaker(newKey, newPos, speakerSize, spl));
                }

                // Totals are updated only after the inner loop, because that loop needs the totals
                // of the earlier sets alone.
                speakerCount += lineDataSet.SpeakerCount;
                height += lineDataSet.Height;
            }
        }

        public float Width
        {
            get { return width; }
        }

        public float Height
        {
            get { return height; }
        }

        public float Offset
        {
            get { return offset; }
        }

        public float Spacing
        {
            get { return spacing; }
        }

        public int SpeakerCount
        {
            get { return speakerCount; }
        }

        public float MinFreq
        {
            get { return minFreq; }
        }


        public float MaxFreq
        {
            get { return freq; }
        }

        public int DefaultSimFreq
        {
            get { return defaultSimFreq; }
        }

        public float GetSingleSpeakerSize()
        {
            return this.speakerSize;
        }

        public float GetSingleSpeakerSpl()
        {
            return this.spl;
        }

        public Dictionary<int, Speaker> Array // int = Index
        {
            get { return array; }
        }



        // XML Import of Speaker/Array files
        private void loadXml(Stream stream)
        {
            if (stream == null)
                return;

            XmlTextReader reader = new XmlTextReader(stream);
            // With no resolver, references to external resources in the document are not fetched.
            reader.XmlResolver = null;

            System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
            // A fixed "." separator makes parsing independent of the current culture, so "0.35"
            // reads the same on decimal-comma systems.
            nfi.NumberDecimalSeparator = ".";

            // True only between the array start and end tags; speaker elements outside an array
            // are skipped.
            bool arrayFound = false;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "LineDataSet":
                            xmlReadLineDataSet(reader);
                            break;

                        case "dimensions":
                            xmlReadDimension(reader, nfi);
                            break;

                        case "array":
                            xmlReadArray(reader, nfi);
                            arrayFound = true;
                            break;

                        case "speaker":  // read speaker only in Array
                            if (arrayFound)
                                xmlReadSpeaker(reader, nfi);
                            break;
                    }
                }

                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Name == "array")
                        arrayFound = false;
                }
            }

            // Closes the caller's stream as well; the stream can't be read again after loading.
            reader.Close();
            stream.Close();

            // Checked once after the whole document. e.g. speakercount 8 with only 7 accepted
            // speakers throws.
            if (array.Count != speakerCount)
                throw new Exception("Wrong speaker count");
        }

        private void xmlReadLineDataSet(XmlTextReader xml)
        {
            while (xml.MoveToNextAttribute())
            {
                if (xml.Name == "speakercount")
                {
                    speakerCount = Convert.ToInt32(xml.Value);
                }
            }
        }

        private void xmlReadDimension(XmlTextReader xml, System.Globalization.NumberFormatInfo provider)
        {
            while (xml.MoveToNextAttribute())
            {
                if (xml.Name == "height")
                {
                    height = Convert.ToSingle(xml.Value, provider);
                }
                else if (xml.Name == "depth")
                {
                    // The depth attribute fills width, which the Width property returns.
                    width = Convert.ToSingle(xml.Value, provider);
                }
            }
        }

        private void xmlReadArray(XmlTextReader xml, System.Globalization.NumberFormatInfo provider)
        {
            while (xml.MoveToNextAttribute())
            {
                switch (xml.Name)
                {
                    case "spk_size":
                        speakerSize = Convert.ToSingle(xml.Value, provider);
                        break;

                    case "spacing":
                        spacing = Convert.ToSingle(xml.Value, provider);
                        break;

                    case "spl":
                        spl = Convert.ToSingle(xml.Value, provider);
                        break;

                    case "min_freq":
                        minFreq = Convert.ToSingle(xml.Value, provider);
                        break;

                    case "freq":
                        freq = Convert.ToSingle(xml.Value, provider);
                        break;

                    case "offset":
                        offset = Convert.ToSingle(xml.Value, provider);
                        break;

                    case "default_sim_freq":
                        defaultSimFreq = Convert.ToInt32(xml.Value, provider);
                        break;

                    case "type":
                        /* Unused */
                        break;
                }
            }
        }

        private void xmlReadSpeaker(XmlTextReader xml, System.Globalization.NumberFormatInfo provider)
        {
            // An index of 0 stays when the attribute is missing, and such a speaker is dropped
            // below.
            int index = 0;
            float pos = 0;

            while (xml.MoveToNextAttribute())
            {
                switch (xml.Name)
                {
                    case "index":
                        index = Convert.ToInt32(xml.Value);
                        break;

                    case "pos":
                        pos = Convert.ToSingle(xml.Value, provider);
                        break;
                }
            }

            // Speakers are kept only if spk_size and spl were already read from the array element.
            // Otherwise they are dropped and the count check later throws. A repeated index throws
            // from Dictionary.Add.
            if (index > 0 && speakerSize > 0 && spl > 0)
                array.Add(index, new Speaker(index, pos, speakerSize, spl));
        }
    }
}
