/*
 * Zips the installation's logs folder into its tmp folder and hex-encodes the archive. It then
 * publishes the archive as JSON with the element's object ID and product name. LogPullerModuleMain
 * drives the flow: ZipPreparationDB produces the bytes, a LogPullerModel carries them, and
 * RabbitManager.Publish sends the JSON on the log-puller channel with its routing key. The zip
 * name includes ProductName, so each product uses its own temporary file.
 */
using System;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using SyncDB.model;

namespace SyncDB.core
{
    class LogPuller
    {
        private ConfigManager cm;
        private RabbitManager rbMq;

        public LogPuller(ConfigManager cm, RabbitManager rbMq)
        {
            this.cm = cm;
            this.rbMq = rbMq;
        }

        public void LogPullerModuleMain(SyncParameters modelElement)
        {

            cm.logger.log("DEBUG", "Start LogPullerModuleMain", 0);
            string ProductName = modelElement.ProductName;
            string zipFileName = ProductName + "Logs.zip";
            string zipToProcessPath = cm.INSTALLATION_PATH + "\\logs";
            // The temporary zip is overwritten on each run for the same product.
            string destinationZipPath = cm.INSTALLATION_PATH + "\\tmp\\" + zipFileName;

            // The zip is sent as an uppercase hex string with no dashes, so a 3-byte zip becomes
            // "504B03". If zipping fails, its exception leaves here and nothing is sent.
            string zipBinContent = BitConverter.ToString(ZipPreparationDB(zipToProcessPath, destinationZipPath)).Replace("-", "");


            var logPullerModel = new LogPullerModel { ElementObjID = modelElement.ObjectID, ModuleName = ProductName, BinContent = zipBinContent };

            // The model is serialized with Newtonsoft.Json default settings.
            var logPullerModelSerialized = JsonConvert.SerializeObject(logPullerModel);

            rbMq.Publish(logPullerModelSerialized, cm.MQ_LOGPULLER_ROUTING_KEY, rbMq.publishChannelLogPuller);
            cm.logger.log("INFO", "SendToRabbitSyncParameter - syncParameter with stereotype: " + modelElement.Stereotype + " was sent to Rabbit", 0);

        }

        private byte[] ZipPreparationDB(string startPath, string zipPath)
        {

            cm.logger.log("DEBUG", "Start ZipPreparationDB", 0);
            try
            {

                // ZipFile.CreateFromDirectory throws IOException if the destination already
                // exists, so any leftover archive is deleted first.
                if (System.IO.File.Exists(zipPath)){
                    System.IO.File.Delete(zipPath);
                    cm.logger.log("INFO", " Delete zip file from tmp", 0);
                    }             

                ZipFile.CreateFromDirectory(startPath, zipPath);
                cm.logger.log("INFO", " New Zip file created in tmp", 0);


                // The archive is read back whole into memory and stays on disk until the next run
                // deletes it.
                return File.ReadAllBytes(zipPath);


            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "Exception-ZipPreparationDB: " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]", 0);
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }



        }
    }

}
