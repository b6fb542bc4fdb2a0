// Patched mail sender: replaces features\emails\mailSender.js of the installation.
module.exports = function sendMail(transport, message) {
  return transport.sendMail(message);
};
