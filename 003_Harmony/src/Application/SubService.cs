/*
 * Base for a unit of work driven by Service: Initialize runs once on registration, Update once per
 * loop iteration and Finalize at stop, each overridable and succeeding by default.
 */
using System.Threading.Tasks;
using Harmony.Grounds;

namespace Harmony.Application
{
    public class SubService
    {
        private readonly string m_identifier;
        /// <summary>
        /// The subsystem unique ID
        /// </summary>
        public string Identifier
        {
            get { return m_identifier; }
        }

        public SubService(string identifier)
        {
            m_identifier = identifier;
        }


        /// <summary>
        /// The hash comes from the identifier, so the identifier must not be null, or adding the
        /// subservice to a HashSet throws.
        /// </summary>
        public override int GetHashCode()
        {
            return m_identifier.GetHashCode();
        }


        public virtual async Task<Result<_>> Initialize()
        {
            return await Task.Run(() =>
            {
                return Result<_>.Ok(true);
            });
        }

        public virtual async Task<Result<_>> Update()
        {
            return await Task.Run(() =>
            {
                return Result<_>.Ok(true);
            });
        }

        public virtual async Task<Result<_>> Finalize()
        {
            return await Task.Run(() =>
            {
                return Result<_>.Ok(true);
            });
        }
    }
}
