/*
 * Creates a fresh Excel parser for each request, passing it a logger and the shared string
 * localizer.
 */
using Microsoft.Extensions.Logging;
using Renvevio.Interfaces;

namespace Renvevio.Excel
{

    public class ExcelFactory : IExcelFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IStringLocalizer _stringLocalizer;

        public ExcelFactory(ILoggerFactory loggerFactory, IStringLocalizer stringLocalizer)
        {
            _loggerFactory = loggerFactory;
            _stringLocalizer = stringLocalizer;
        }
        public IExcelParser CreateParser()
        {
            // Each call builds a new instance, and its logger category is the parser interface
            // type.
            return new ExcelParser(_loggerFactory.CreateLogger<IExcelParser>(), _stringLocalizer);
        }
    }
}
