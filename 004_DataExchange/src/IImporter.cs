/*
 * Defines an asynchronous import contract that returns an object array and takes a
 * BackgroundWorker.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace DataExchange
{
    public interface IImporter
    {
        Task<Object[]> Import(BackgroundWorker bw);
    }
}
