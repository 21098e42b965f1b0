/*
 * Defines the exception type the layers throw, which carries an OperatorCondition beside the
 * message; the one-argument constructor marks it ERROR.
 */
using System;
using CommonLayer.Enums;

namespace CommonLayer.EOS_Exception
{
    public class EOS_Exception : Exception
    {
        /// <summary>
        /// Set only by the constructors, so it cannot change after the exception is made.
        /// </summary>
        public CL_Enums.OperatorCondition OprCondition { get; private set; }

        public EOS_Exception(string message, CL_Enums.OperatorCondition oprCondition)
            : base(message)
        {
            OprCondition = oprCondition;
        }//end of EOS_Exception

        public EOS_Exception(string message)
            : this(message, CL_Enums.OperatorCondition.ERROR)
        {
        }//end of EOS_Exception
    }
}

namespace CommonLayer.Enums
{
    public class CL_Enums
    {
        public enum OperatorCondition { ERROR, EOS_Information }

        public enum StateLogin { login }
    }
}
