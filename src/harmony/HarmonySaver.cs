/*
 * Writes harmony items back to *.harmony XML files and stores each item's SmallData, on a
 * background task. Save waits for any earlier save before starting another, so only one
 * processSave runs at a time, and Wait blocks until the current save ends. processSave holds
 * harmonyCS for the whole pass, writing a file only when its data is newer and storing SmallData
 * under the item name.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;

using kid;
using kid.text;
using NLog;

namespace harmony
{
	public class HarmonySaver
	{
		HarmonyEngine	he;

		DirectoryInfo	harmonyFolder;
		Task			task;

		public HarmonySaver(HarmonyEngine he)
		{
			this.he = he;
		}

		public void Save()
		{
			if (harmonyFolder == null)
				harmonyFolder = new DirectoryInfo(he.Param.HarmonyFolder);

			if (task != null)
			{
				task.Wait();
				task = null;
			}

			task = Task.Run(() => { processSave(); });
		}

		public void Wait()
		{
			if (task != null)
			{
				task.Wait();
				task = null;
			}
		}

		private void processSave()
		{
			gl.ResolveFolder(harmonyFolder.FullName);

			lock (he.harmonyCS)
			{
				for (int i = 0; i < he.harmonyItem.Count; i++)
				{
					cs_processSaveItem(he.harmonyItem[i]);
					he.harmonyItem[i].SmallData.Set(he.harmonyItem[i].Name, i);

					using (MemoryStream stream = new MemoryStream())
					{
						he.harmonyItem[i].SmallData.Save(stream);

						gl.stream.Set(he.harmonyItem[i].Name, stream);
					}
				}
			}
		}

		void cs_processSaveItem(HarmonyItem item)
		{
			string		filename = harmonyFolder.FullName + "\\" + item.Name + ".harmony";

			FileInfo	fi = new FileInfo(filename);
			// Returns unless the file's LastWriteTime is earlier than the data's UpdatedTime, so
			// unchanged items are not rewritten. A missing file reports a very old time, so it
			// gets written.
			if (fi != null && fi.LastWriteTime.IsEarlier(item.Data.UpdatedTime) == false)
				return;

			XmlDocument doc = DataToXml(item.Data);
			try
			{
				doc.Save(filename);
			}
			catch (Exception e)
			{
				// A write failure is logged, and the loop goes on to the next item.
				he.Log(HarmonyLogType.Error, "core.error.write.file");
				he.LogRaw(HarmonyLogType.Error, e.Message);
			}
		}

		public XmlDocument DataToXml(HarmonyData data)
		{
			if (data == null)
				return null;

			XmlDocument			doc = new XmlDocument();
			XmlDeclaration		xdec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
			doc.AppendChild(xdec);

			XmlElement			harmony = doc.CreateElement("harmony");
			harmony.SetAttribute("auto", "true");
			// The code attribute carries the hex of GetPassCode(name)'s bytes, which ParseHarmony
			// checks when RunMode is not 0.
			uint				code = this.he.GetPassCode(data.Name);
			harmony.SetAttribute("code", tool.ByteToHex(BitConverter.GetBytes(code)));
			if (data.Description != null)
			{
				XmlElement		description = doc.CreateElement("description");
				description.InnerText = data.Description;
				harmony.AppendChild(description);
			}

			foreach (TaskData task in data.Task)
			{
				XmlElement		elem = _TaskToXmlElement(doc, task);
				harmony.AppendChild(elem);
			}

			doc.AppendChild(harmony);

			return doc;
		}

		XmlElement _TaskToXmlElement(XmlDocument doc, TaskData task)
		{
			XmlElement		set = doc.CreateElement("set");
			set.SetAttribute("name", task.Name);
			// settask holds the enum name, which the loader reads back with Enum.TryParse.
			set.SetAttribute("settask", task.TaskType.ToString());

			// elements
			_AddXmlElement(doc, set, "source", task.SourceFolder);
			_AddXmlElement(doc, set, "destination", task.DestinationFolder);

			// options
			_AddXmlElement(doc, set, "option", task.ConfirmOverwrite.ToString(), "name", "confirmoverwrite");
			_AddXmlElement(doc, set, "option", task.ConfirmDelete.ToString(), "name", "confirmdelete");

			return set;
		}

		void _AddXmlElement(XmlDocument doc, XmlElement parent, string name, string text)
		{
			_AddXmlElement(doc, parent, name, text, null, null);
		}

		void _AddXmlElement(XmlDocument doc, XmlElement parent, string name, string text, string attribute, string attribute_text)
		{
			// A null text still creates an empty element. A null attribute or attribute_text adds
			// no attribute.
			if (doc == null || name == null)
				return;

			var		elem = doc.CreateElement(name);
			if (text != null)
				elem.InnerText = text;
			if (attribute != null && attribute_text != null)
				elem.SetAttribute(attribute, attribute_text);

			parent.AppendChild(elem);
		}
	}
}
