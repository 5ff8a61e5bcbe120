/*
 * Holds named filter conditions for upload tasks and file events as expression trees, so they can
 * be passed to a query or compiled into delegates. DateFilteringRange defaults to MinValue through
 * MaxValue, so a range that is never changed admits every timestamp.
 */
using System;
using System.Linq.Expressions;
using CutwiseAgentCommon.Models;

namespace MisaZa.Utils 
{
    public class BaseFilter
    {
        private Expression<Func<UploadTask, bool>> uploadTaskCondition;

        public Expression<Func<UploadTask, bool>> UploadTaskCondition
        {
            get => uploadTaskCondition;
            set => uploadTaskCondition = value;
        }

        private Expression<Func<FileEvent, bool>> fileEventCondition;

        public Expression<Func<FileEvent, bool>> FileEventCondition
        {
            get => fileEventCondition;
            set => fileEventCondition = value;
        }

        private string name;

        public string Name
        {
            get => name;
            set => name = value;
        }


        /// <summary>
        /// Each read compiles the expression anew, so every access returns a fresh delegate, and
        /// reading it while the condition is null throws.
        /// </summary>
        public Func<UploadTask, bool> UploadTaskFunc => UploadTaskCondition.Compile();
        public Func<FileEvent, bool> FileEventFunc => FileEventCondition.Compile();
    }

    public class DateFilteringRange
    {
        public DateTime From { get; set; } = DateTime.MinValue;
        public DateTime To { get; set; } = DateTime.MaxValue;
    }
}
