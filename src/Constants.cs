namespace Allabex.WCF.TaskSchedulerService
{
    /// <summary>
    /// Константы сервиса
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Короткое наименование сервиса
        /// </summary>
        public static readonly string ServiceBrief   = "TaskSchedulerService"; 
        /// <summary>
        /// Наименование сервиса (техническое)
        /// </summary>
        public static readonly string ServiceName    = "Allabex.WCF.TaskSchedulerService"; 
        /// <summary>
        /// Наименование сервиса (вывод)
        /// </summary>
        public static readonly string ServiceDisplayName = "Allabex TaskSchedulerService"; 
        /// <summary>
        /// Описание сервиса
        /// </summary>
        public static readonly string ServiceDescription = "Сервис планировщика задач"; 
    }
}
