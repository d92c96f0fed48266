using System;
using System.Linq;
using System.Xml;
using Zcu.Mve.Core;
using Zcu.Mve.Strings;
using Zcu.Mve.Visualization;
using System.ComponentModel;
using System.IO;

namespace FenteLix
{
    /// <summary>
    /// Module for loading binary file and parsing it to the volumetric data which is sent out from its output port. Configuable with file dialog.
    /// </summary>
    [ModuleInfo("Jan Novak", "Loads volumetric data from a file.",
        IconName="VolLoaderIcon.ico", Category="GSVD06")]
    [PortInfo("output", "Volumetric data.")]
    class VolumetricLoader : Module
    {
        #region Fields
            /// <summary>
            /// Determines if data are to be reloaded on Execute method.
            /// </summary>
            private bool reload = false;
            /// <summary>
            /// Loaded volumetric data.
            /// </summary>
            private VolData data;
            /// <summary>
            /// Name of the file from which data is parsed.
            /// </summary>
            private string fileName;
        #endregion

        #region Propeties
            /// <summary>
            /// File name.
            /// </summary>
            [Category("Module Setup"),
            Description("File name"),
            Editor(typeof(System.Windows.Forms.Design.FileNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
            public string FileName
            {
                get { return fileName; }
                set 
                {
                    fileName = value;
                    // Clearing data makes the next Execute reload from the new file even when
                    // Reload is false.
                    data = null;
                }
            }
            /// <summary>
            /// Determines if the file is to be reload at every Execute method of the module.
            /// </summary>
            [Category("Module Setup"),
            Description("Set true if file has to be reload on every map run. Set false if file si to be reload only when filename change.")]
            public bool Reload
            {
                get { return reload; }
                set { reload = value; }
            }
        #endregion

        #region Constructor
            public VolumetricLoader()
            : base()
        {
            AddOutPort("output", typeof(VolData));
            AddInPort("file",typeof(MveString), false);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Writes configuration of the module to the XML element.
        /// </summary>
        /// <param name="config">Element for configuration.</param>
        public override void WriteConfig(XmlElement config)
        {
            XmlElement reloadEl = config.OwnerDocument.CreateElement("reload");
            reloadEl.InnerText = reload.ToString();
            config.AppendChild(reloadEl);
            XmlElement fileEl = config.OwnerDocument.CreateElement("file");
            fileEl.InnerText = fileName;
            config.AppendChild(fileEl);
        }

        /// <summary>
        /// Reads configuration of the module from the XML element.
        /// </summary>
        /// <param name="config">Element with configuration.</param>
        public override void ReadConfig(XmlElement config)
        {
            try
            {
                foreach (XmlElement el in config.ChildNodes)
                {
                    switch (el.Name)
                    {
                        case "reload":
                            reload = bool.Parse(el.InnerText);
                            break;
                        case "file":
                            fileName = el.InnerText;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Cannot load config for module VolumetricLoader " + e.ToString());
            }
        }

        /// <summary>
        /// Reads value of integer from BinaryReader.
        /// </summary>
        /// <param name="br">BinaryReader for reading specific file.</param>
        /// <returns>Readed value.</returns>
        private int ReadValue(BinaryReader br)
        {
            byte[] bytes = br.ReadBytes(4);
            // Reads four bytes as a big-endian integer with the most significant byte first. For
            // bytes 00 00 01 02 it returns 258. If fewer than four bytes remain, the indexing
            // throws.
            return bytes[0] * 256 * 256 * 256 + bytes[1] * 256 * 256 + bytes[2] * 256 + bytes[3];
        }

        /// <summary>
        /// Tries to open file in <paramref name="fileName"/> and parse data fro that file. Stores parsed data to the new object of <see cref=" VolData"/>.
        /// Skips header of the file.
        /// </summary>
        /// <param name="fileName">File with volumetric data</param>
        /// <returns>Volumetric data</returns>
        public VolData ReadVolData(string fileName)
        {
            int headerLen, resolutionX, resolutionY, resolutionZ, bpp;

            // The stream is closed when reading ends, whether it succeeds or throws.
            using FileStream fs = File.OpenRead(fileName);
            using BinaryReader br = new BinaryReader(fs);
            //in some other verison of a file there may be other data that px, py, pz in these values I didn't find any useful features
            int tag = ReadValue(br);


            //length of header
            headerLen = ReadValue(br);
            resolutionX = ReadValue(br);
            resolutionY = ReadValue(br);
            resolutionZ = ReadValue(br);
            bpp = ReadValue(br);


           

            // The six header integers take 24 bytes, so reading resumes at byte 24 and skips to
            // headerLen. A headerLen of 24 or less skips nothing.
            for (int i = 24; i < headerLen; i++)
                br.ReadByte();


            VolData vd = new VolData(resolutionX, resolutionY, resolutionZ);
            // Voxels are stored with x changing fastest, then y, then z.
            for (int z = 0; z < resolutionZ; z++)
            {
                for (int y = 0; y < resolutionY; y++)
                {
                    for (int x = 0; x < resolutionX; x++)
                        //if bpp is 8 only byte is read and stored in a voxel
                        vd.Voxels[x, y, z] = (bpp == 8) ? br.ReadByte() :  br.ReadInt16();
                }
            }

            vd.ResolutionX = resolutionX;
            vd.ResolutionY = resolutionY;
            vd.ResolutionZ = resolutionZ;
            
            return vd;
        }

        /// <summary>
        /// Executes the module. If inport "file" has connected link then it gets value from input port and 
        /// read data from file in original file with overwriting <see cref="fileName"/>.
        /// Sends readed data to the output port. If reload flag is setted up to truf thew data are loaded every execute method time - otherwise
        /// data are loaded only at the begining of first execute method if the module is not configured.
        /// </summary>
        public override void Execute()
        {
            try
            {
                OutPort link = GetInPort("file").Link;
                if (link != null)
                {
                    // Does not reread if the inputs are unchanged, data is already loaded and
                    // Reload is off.
                    if (IsAllDataSame() && !reload && data != null)
                        return;
                    MveString ms = (MveString)GetInput("file");
                    // A file name on the input port replaces the configured fileName, and
                    // WriteConfig later stores that replaced name. The setter clears data, so a
                    // load that fails is tried again on the next run.
                    FileName = ms.Value;
                    data = ReadVolData(fileName);
                    SetOutput("output", data);
                }
                else if (data == null || reload)
                {
                    data = ReadVolData(fileName);
                    SetOutput("output", data);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occured in VolumetricLoader: " + e);
                throw;
            }
        }
        #endregion
    }
}
