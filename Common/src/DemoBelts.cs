/*
 * Keeps the list of demo belts in a JSON file in the data directory, plus a per-belt JSON record
 * under the belt data path. LoadDemoBelts is the single reader; each change loads the list, edits
 * it in memory and rewrites the whole file through SaveDemoBelts. Loading when no file exists
 * writes fifteen defaults first. ConvertLegacy only acts while no JSON file exists, so it must run
 * before the first load, or the defaults will occupy the file and the XML is never converted.
 */
using Telletro.NetworkApi.TelletroNew.Models;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Collections.Generic;

using System.Linq;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Common
{
    public static class DemoBelts
    {
        public static Structures.DemoBeltArray LoadDemoBelts()
        {
            Structures.DemoBeltArray returnDemoBelts = null;
			var demoBeltsJsonFile = new FileInfo(Common.Config.DataPath + "\\leasebelts.json");

            if (demoBeltsJsonFile.Exists)
            {
				var serializer = new DataContractJsonSerializer(typeof(Structures.DemoBeltArray));
				StreamReader reader;
				int LoadAttempts = 0;
				bool Loaded = false;
				// Retries on any exception, up to 10 tries 100 ms apart, so about a second at
				// most. If every try fails, returnDemoBelts stays null and falls through to the
				// empty array below.
				while (LoadAttempts < 10 && !Loaded)
				{
					try
					{
						reader = new StreamReader(demoBeltsJsonFile.FullName);
						returnDemoBelts = (Structures.DemoBeltArray)serializer.ReadObject(reader.BaseStream);
						reader.Close();
						reader.Dispose();
						Loaded = true;
					}
					catch (Exception) {
						LoadAttempts++;
						System.Threading.Thread.Sleep(100);
					}
				}
            }
            else
            {
                // Creating the defaults writes them to disk, so the first load has a side effect.
                returnDemoBelts = CreateDefaultDemoBelts();
            }

            if(returnDemoBelts == null || returnDemoBelts.DemoBelts == null)
            {
                returnDemoBelts = new Structures.DemoBeltArray();
            }

            return returnDemoBelts;
        }

		public static bool IsDemoBelt(long deviceId) {
			return LoadDemoBelts().DemoBelts.Any(demo => demo.BeltNumber == deviceId);
		}

		public static void ConvertLegacy() {
			string newFilePath = Common.Config.DataPath + "\\leasebelts";
			FileInfo fInfo = new FileInfo(newFilePath + ".xml");

			if (!fInfo.Directory.Exists)
				fInfo.Directory.Create();

			// Converts only when the XML exists and no JSON has been written yet, which makes
			// repeated calls harmless.
			if (fInfo.Exists && !new FileInfo(newFilePath + ".json").Exists)
			{
				//We have an xml file to convert
				Structures.DemoBeltArray demoArray = new Structures.DemoBeltArray();
				if(demoArray.DemoBelts == null)
				{
					demoArray.DemoBelts = new List<Structures.DemoBelt>();
				}
				Structures.DemoBelt demoToSave;
				var demoBelts = new DataSet();
				demoBelts.ReadXml(newFilePath + ".xml"); //read file to memory
					if (demoBelts.Tables.Count > 0)
					{
						// Only the first table is read; each row needs Belt and Nickname columns.
						foreach (DataRow row in demoBelts.Tables[0].Rows)
						{
							demoToSave = new Structures.DemoBelt(Convert.ToInt64(row["Belt"]), (string)row["Nickname"]);
							demoArray.DemoBelts.Add(demoToSave);
						}
					}

				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Structures.DemoBeltArray));
				// OpenOrCreate creates the file here, since the check above established that it
				// did not exist.
				FileStream jsonStream = new FileStream(newFilePath + ".json", FileMode.OpenOrCreate);
				serializer.WriteObject(jsonStream, demoArray);
				jsonStream.Close();

			}
		}


        private static Structures.DemoBeltArray CreateDefaultDemoBelts()
        {
            Structures.DemoBeltArray demoArray = new Structures.DemoBeltArray();
            demoArray.DemoBelts = new List<Structures.DemoBelt>();
            demoArray.DemoBelts.Add(new Structures.DemoBelt(1,  "01"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(2,  "02"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(3,  "03"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(4,  "04"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(5,  "05"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(6,  "06"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(7,  "07"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(8,  "08"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(9,  "09"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(10, "10"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(11, "11"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(12, "12"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(13, "13"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(14, "14"));
            demoArray.DemoBelts.Add(new Structures.DemoBelt(15, "15"));

            // Reloading after saving returns exactly what was persisted, going through the same
            // path as every other read.
            SaveDemoBelts(demoArray);
            return LoadDemoBelts();
        }

        private static void SaveDemoBelts(Structures.DemoBeltArray dba)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Structures.DemoBeltArray));
            // FileMode.Create truncates, so the stored list is replaced wholesale.
            FileStream jsonStream = new FileStream(Config.DataPath + "\\leasebelts.json", FileMode.Create);
            serializer.WriteObject(jsonStream, dba);
            jsonStream.Close();
        }

		public static Structures.DemoBeltArray DeleteDemoBelt(long beltNumber)
		{
			Structures.DemoBeltArray dba = LoadDemoBelts();

			// Walking backward keeps RemoveAt from shifting unvisited entries, so every entry with
			// that number is removed.
			for (int i = dba.DemoBelts.Count - 1; i >= 0; i--)
				if (dba.DemoBelts[i].BeltNumber == beltNumber)
					dba.DemoBelts.RemoveAt(i);

			SaveDemoBelts(dba);

            // This is the per-belt record that RegisterDemoBelt writes. Failures deleting it are
            // ignored.
            FileInfo fi = new FileInfo(Config.BeltDataPath + "\\" + beltNumber.ToString() + ".json");
            if(fi.Exists)
            {
                try
                {
                    fi.Delete();
                } catch(Exception)
                {

                }
            }

			return dba;
		}

		public static Structures.DemoBeltArray SaveDemoBelt(long OriginalDemoBeltNumber, long NewDemoBeltNumber, string DemoBeltNickname)
		{
			Structures.DemoBeltArray dba = LoadDemoBelts();

			bool saved = false;
			// Every entry with the original number is renamed. For example, (3, 20, "x") turns
			// belt 3 into belt 20 named x; if belt 3 is absent, a new entry 20 is appended
			// instead.
			for (int i = dba.DemoBelts.Count - 1; i >= 0; i--)
				if (dba.DemoBelts[i].BeltNumber == OriginalDemoBeltNumber)
				{
					dba.DemoBelts[i].BeltNumber = NewDemoBeltNumber;
					dba.DemoBelts[i].Nickname = DemoBeltNickname;
					saved = true;
				}

			if (!saved)
				dba.DemoBelts.Add(new Structures.DemoBelt(NewDemoBeltNumber, DemoBeltNickname));

			SaveDemoBelts(dba);

			return dba;
		}

		public static void RegisterDemoBelt(long beltNumber, string nickname, bool male, int age, int weight)
		{
			// The record is marked IsDemo. Its expiry is stored as a UTC string five minutes
			// ahead.
			BeltData newBeltData = new BeltData
			{
				Age = age,
				IsMale = male,
				MaxHR = Utilities.CalculateMaxHR(age),
				Nickname = nickname,
				Weight = weight,
				IsDemo = true,
				FetchDate = DateTime.Now.AddMinutes(5).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") //5 minutes cache
			};

            string fileName = Config.BeltDataPath + "\\" + beltNumber.ToString() + ".json";
            FileInfo file = new System.IO.FileInfo(fileName);
            if (!file.Directory.Exists)
                file.Directory.Create();

            System.IO.File.WriteAllText(fileName, Newtonsoft.Json.JsonConvert.SerializeObject(newBeltData));
		}

	}
}
