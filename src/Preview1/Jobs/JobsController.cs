/*
 * Exposes read-only job endpoints that require the CMS admin policy. Both actions pass their input
 * straight to the injected repository and return what it gives back.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Preview1.Jobs;
using Dalnonix.Cms.Preview1.Jobs.Models;
using Dalnonix.Cms.Preview1.Security;

namespace Dalnonix.Cms.Preview1.Jobs
{
    [ApiController]
    [Authorize(Policy = SecurityDefaults.CmsAdminPolicy)]
    [Route("[controller]")]
    internal class JobsController : RestControllerBase
    {
        private readonly IJobRepository _repository;

        public JobsController(IJobRepository repository)
        {
            // Fails at construction when no repository is injected, instead of failing later on
            // the first request.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        [HttpGet]
        [Produces(typeof(Job[]))]
        public async Task<IActionResult> ListAsync([FromQuery] ListJobsOptions options)
        {
            var jobs = await _repository.ListAsync(options);
            return Ok(jobs);
        }

        [HttpGet("{name}")]
        [Produces(typeof(Job))]
        public async Task<IActionResult> GetAsync(string name)
        {
            var job = await _repository.GetAsync(name);
            // A null result means no job has that name, and the client gets a 404 rather than a
            // 200 with an empty body.
            if (job is null)
                return NotFound();

            return Ok(job);
        }
    }
}
