/*
 * Presents the people involved in an incident as an HtmlList with one raw-HTML column. Columns 0
 * to 4 return plain text. Column 5 returns markup built by GetPhotosHtml, which loads each
 * person's template images either by GUID through the stored factory or by company and template
 * type through the SinConnectionFactory default. The two-argument GetDisplay serves plain
 * IHtmlList callers by calling the three-argument one and discarding the raw flag.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GalnoBex.HtmlList.Interfaces;
using Alravik.VisualCasino.BL;
using GalnoBex.Utils;
using GalnoBex.Reporting;
using Alravik.VisualCasino.SinClient7;
using Renronia.Data;
using System.Drawing.Imaging;

namespace Alravik.VisualCasino.SourceReporting
{
    class IncidentPersonsInvolvedHtmlReport : IHtmlList, IHtmlListWithRawHtmlDisplay
    {
        IDbConnectionFactory factory;
        List<IncidentPerson> incidentPersons;

        public IncidentPersonsInvolvedHtmlReport(IDbConnectionFactory factory, List<IncidentPerson> incidentPersons)
        {
            this.factory = factory; 
            this.incidentPersons = incidentPersons;
        }

        #region IHtmlList Members

        public List<HtmlColumn> GetColumns()
        {
            List<HtmlColumn> htmlColumns = new List<HtmlColumn>();

            htmlColumns.Add(new HtmlColumn("Name", 250, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Identification", 145, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Type", 135, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Date Of Birth", 150, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Notes", 535, 1, HorizontalAlignment.Left));
            // The photo column has an empty header and is the only column whose text is flagged as
            // raw.
            htmlColumns.Add(new HtmlColumn("", 535, 2, HorizontalAlignment.Left));

            return htmlColumns;
        }

        public int GetRowCount()
        {
            return incidentPersons.Count;
        }

        public object GetRowObject(int rowIndex)
        {
            return incidentPersons[rowIndex];
        }

        /// <summary>
        /// isRawDisplay is cleared first so every return path sets it. Only column 5 sets it to
        /// true, marking the returned string as markup.
        /// </summary>
        public string GetDisplay(object rowObject, int columnIndex, out bool isRawDisplay)
        {
            isRawDisplay = false;
            IncidentPerson incidentPerson = (IncidentPerson)rowObject;
            if (incidentPerson == null)
                return ""; 

            switch (columnIndex)
            {
                case 0:
                    return incidentPerson.PersonFullName;
                case 1:
                    return incidentPerson.PersonId.ToString();
                case 2:
                    return incidentPerson.IncidentPersonType.ToString();
                case 3:
                    return incidentPerson.PersonDateOfBirthSummary;
                case 4:
                    // Physical comments appear only when the person's PrintComments is set.
                    // Otherwise the Notes cell is empty.
                    if (incidentPerson.PrintComments)
                        return incidentPerson.PersonPhysicalComments;
                    return "";
                case 5:
                    isRawDisplay = true;
                    return GetPhotosHtml(incidentPerson);
            }
            return ""; 
        }
        
        public string GetDisplay(object rowObject, int columnIndex)
        {
            bool ignored;
            return GetDisplay(rowObject, columnIndex, out ignored);
        }

        #endregion

        /// <summary>
        /// Each entry is either a GUID string or "company~templateType". Entries in any other form
        /// are skipped. Photos are emitted as fixed-width inline blocks, with a line break after
        /// every five counted entries.
        /// </summary>
        string GetPhotosHtml(IncidentPerson incidentPerson)
        {
            string photosHtml = "";

            List<string> templateImages = incidentPerson.GetTemplateImagesToPrint();
            int row = 0;
            foreach (string templateImageString in templateImages)
            {
                Guid templateImageGuid = Guid.Empty;
                string templateTypeName = "";
                string fromCompany = "";
                // The GUID is parsed by attempting construction. Any failure falls through to the
                // "~" split. Empty parts are removed, so "A~B" gives company "A" and type "B",
                // while "~B", "A~B~C" and "AB" do not split into two parts and are skipped.
                try
                {
                    templateImageGuid = new Guid(templateImageString);
                }
                catch
                {
                    string[] templateImageCompanyTemplate = templateImageString.Split(new string[]{"~"}, StringSplitOptions.RemoveEmptyEntries);
                    if (templateImageCompanyTemplate.Length == 2)
                    {
                        fromCompany = templateImageCompanyTemplate[0];
                        templateTypeName = templateImageCompanyTemplate[1];
                    }
                    else
                    {
                        continue;
                    }
                }

                // row counts every parsed entry before the fetch, so an entry whose image is not
                // found still counts toward the five. If the fifth fetch returns null, row reaches
                // 6, and the break is added after the next photo that is found.
                row++;

                string width = "width: 160px;";

                TemplateImage templateImage = null;
                // A company/type entry is looked up only when a default SinConnectionFactory
                // exists. Otherwise templateImage stays null and nothing is emitted for it.
                if (!templateImageGuid.Equals(Guid.Empty))
                    templateImage = TemplateImage.FetchTemplateImage(factory, incidentPerson.PersonGUID, templateImageGuid, 0);
                else if (SinConnectionFactory.defaultFactory != null)
                    templateImage = TemplateImage.FetchTemplateImage(fromCompany, templateTypeName);

                if (templateImage != null)
                {
                    { 
                	    // Each photo gets a 185px inline-block span, with the image itself set to
                	    // 160px wide.
                	    photosHtml += "<span style='display:inline-block; width: 185px;'>" + HtmlReportGenerator.GetImageHtml(templateImage.ThumbnailImage, width, incidentPerson.PersonFullName, ImageFormat.Png);
                        photosHtml += @"</span>";

                        // Resetting row to 0 starts the next group of five.
                        if (row >= 5)
                        {
                            row = 0;
                            photosHtml += @"<br/>";
                        }
                    }
                }
            }

            return photosHtml;
        }
    }
}
