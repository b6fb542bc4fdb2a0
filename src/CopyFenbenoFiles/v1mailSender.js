// Patched mail sender: replaces features\emails\v1\mailSender.js of the installation.
module.exports = {
  send: (transport, message) => transport.sendMail(message)
};
