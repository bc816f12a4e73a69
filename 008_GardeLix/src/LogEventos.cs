/*
 * Keeps an in-memory list of events and, when enabled, also appends each one as a line to a daily
 * log file in a CPLog folder under the application's base directory. It also stores and reads a
 * single port value in a prt.cfg file in that same folder. The constructor resets the shared list
 * and prepares the day's file. File paths are rebuilt on every check, so each write goes to the
 * file for the current date. File errors are swallowed: writes are skipped and the port read
 * returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GardeLix
{
    public class LogEventos
    {
        /// <summary>
        /// Static, so all instances share one list, and constructing a new LogEventos discards
        /// events gathered by earlier ones.
        /// </summary>
        private static List<Evento> _eventos;

        /// <summary>
        /// Throws a NullReferenceException if read before any instance is constructed, because the
        /// list is only created in the constructor.
        /// </summary>
        public static int GetCantidadEventos { get { return _eventos.Count; } }
        
        private string dirLog;
        private string dirFile;
        private string dirPort;
        private Boolean _grabaFile;

        internal LogEventos(Boolean grabaFile)
        {
            _eventos = new List<Evento>();
            // The result is ignored, and the folder and today's file are created even when
            // grabaFile is false.
            VerificarArchivo();
            _grabaFile = grabaFile;
        }

        /// <summary>
        /// Agregar un evento a la lista
        /// </summary>
        /// <param name="evt"></param>
        internal void AgregarEvento(Evento evt)
        {
            // The event is kept in memory whatever the file setting.
            _eventos.Add(evt);
            if (_grabaFile)
                EscribirArchivo(evt);
        }

        internal void EscribirPuerto(string puerto)
        {
            if (VerificarArchivoPuerto())
            {
                try
                {
                    // This StreamWriter constructor overwrites the file, so only the latest port
                    // is kept.
                    using (StreamWriter sw = new StreamWriter(dirPort))
                    {
                        sw.WriteLine(puerto);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        internal string LeerPuerto()
        {
            if (VerificarArchivoPuerto())
            {
                try
                {
                    using (StreamReader sr = new StreamReader(dirPort))
                    {
                        // Only the first line is read. An empty file makes ReadLine return null,
                        // and the resulting exception is caught and yields "".
                        return sr.ReadLine().TrimEnd();
                    }
                }
                catch (Exception)
                {
                    return "";
                }

            }
            else
                return "";
        }

        private void EscribirArchivo(Evento evt)
        {
            if (VerificarArchivo())
            {
                try
                {
                    using (StreamWriter sw = File.AppendText(dirFile))
                    {
                        // Date and time are formatted with the current culture, joined by an
                        // underscore.
                        sw.WriteLine(evt._Fecha.ToShortDateString() + "_" + evt._Fecha.ToLongTimeString() + ": " + evt._Mensaje + "    USUARIO: " + evt._Usuario);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private Boolean VerificarArchivo()
        {
            dirLog = AppDomain.CurrentDomain.BaseDirectory + "CPLog";
            // Month and day are padded to two digits, so month 3 and day 5 become 03 and 05, and
            // the name sorts by date.
            dirFile = dirLog + "\\CP_" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + ".log";
            try
            {
                if (!Directory.Exists(dirLog))
                {
                    Directory.CreateDirectory(dirLog);
                }
                if (!File.Exists(dirFile))
                {
                    // Disposing the stream from File.Create releases the handle so later opens of
                    // the file do not fail.
                    File.Create(dirFile).Dispose();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        private Boolean VerificarArchivoPuerto()
        {
            dirLog = AppDomain.CurrentDomain.BaseDirectory + "CPLog";
            dirPort = dirLog + "\\prt.cfg";
            try
            {
                if (!Directory.Exists(dirLog))
                {
                    Directory.CreateDirectory(dirLog);
                }
                if (!File.Exists(dirPort))
                {
                    File.Create(dirPort).Dispose();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
