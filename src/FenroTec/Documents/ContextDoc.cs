/*
 * Groups one session's state: a date, a comment and a port name, plus references to the
 * configuration, entries, display settings, measurements, averages, report options, contact,
 * adjustment flags and waveform list. It has no behaviour of its own.
 */
using System;
using System.Collections.Generic;

namespace FenroTec.Documents
{
    public class ContextDoc
    {
        public DateTime Date {get; set;}
        public string Comment {get; set;}
        public string COMPort {get; set;}
        public ConfigDoc Config {get; set;}
        public SaisieDoc Saisie {get; set;}
        public ParamFresnelDoc ParamFresnel {get; set;}
        public MesuresDoc Mesures {get; set;}
        public MesuresDoc Moyennes {get; set;}
        public RapportDoc Rapport {get; set;}
        public ContactDoc Contact {get; set;}
        public AjustageDoc Ajustage {get; set;}
        public IList<OndeDoc> Ondes {get; set;}
    }
}
